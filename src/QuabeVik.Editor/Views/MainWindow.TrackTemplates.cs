/*
 * Builds the main window's two per-track templates in code: a strip item with a coloured kind
 * badge and the track name, and a timeline row holding a coloured bar on a canvas. Both bind to
 * TrackRow properties, so the notifications from its setters and drag methods reposition, resize
 * and relabel the controls. The bar's pointer press, move and release go to OnBarPressed,
 * OnBarMoved and OnBarReleased on this window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using QuabeVik.Editor.ViewModels;

namespace QuabeVik.Editor.Views;

public partial class MainWindow : Window
{
    /// <summary>条目模板：类型色块（震动/电刺激）+ 名称。</summary>
    private static IDataTemplate CreateStripItemTemplate() =>
        new FuncDataTemplate<TrackRow>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var kindText = new TextBlock
            {
                FontSize = 11,
                Foreground = Brush.Parse("#FF0B0B0B"),
            };
            kindText.Bind(TextBlock.TextProperty, new Binding(nameof(TrackRow.Kind)));

            var badge = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = kindText,
            };
            // KindToBrush picks the badge colour from IsElectrical, matching the timeline bar's
            // colour.
            badge.Bind(Border.BackgroundProperty,
                new Binding(nameof(TrackRow.IsElectrical)) { Converter = Converters.KindToBrush });
            panel.Children.Add(badge);

            var nameText = new TextBlock
            {
                Foreground = Brush.Parse("#FFEDEDED"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameText.Bind(TextBlock.TextProperty, new Binding(nameof(TrackRow.EditName)));
            panel.Children.Add(nameText);

            return panel;
        });

    /// <summary>时间轴行模板：按起止时间定位的色块，可拖移、拖边缘调整。</summary>
    private IDataTemplate CreateTimelineBarTemplate() =>
        new FuncDataTemplate<TrackRow>((_, _) =>
        {
            var label = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#FF0B0B0B"),
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.Bind(TextBlock.TextProperty, new Binding(nameof(TrackRow.TimeRangeText)));

            var bar = new Border
            {
                Height = 28,
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.SizeWestEast),
                Child = label,
            };
            // The bar sits at StartTime×0.4 px and spans the duration, e.g. 1000–1500 ms gives
            // left 400 and width 200.
            bar.Bind(Canvas.LeftProperty, new Binding(nameof(TrackRow.BarLeft)));
            // Leaves 6 px above and 6 px below the 28 px bar inside the 40 px row.
            Canvas.SetTop(bar, 6);
            bar.Bind(Layoutable.WidthProperty, new Binding(nameof(TrackRow.BarWidth)));
            bar.Bind(Border.BackgroundProperty,
                new Binding(nameof(TrackRow.IsElectrical)) { Converter = Converters.KindToBrush });
            // Handlers are attached to each generated bar, which is why this factory is an
            // instance method while the strip template is static.
            bar.AddHandler(InputElement.PointerPressedEvent, OnBarPressed);
            bar.AddHandler(InputElement.PointerMovedEvent, OnBarMoved);
            bar.AddHandler(InputElement.PointerReleasedEvent, OnBarReleased);

            // A Canvas lets Canvas.Left place the bar absolutely instead of through layout.
            var canvas = new Canvas();
            canvas.Children.Add(bar);

            return new Border
            {
                Height = 40,
                Background = Brush.Parse("#12FFFFFF"),
                BorderBrush = Brush.Parse("#FF1A1A1A"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = canvas,
            };
        });
}
