/*
 * Builds the visual card shown for each item in a list of items, and supplies a wrapping panel so
 * the cards flow into rows. Each card binds to the item's Cover, Name, IsEditable and IsInUse
 * values. Its three buttons call commands on the enclosing window's data context and pass the item
 * itself as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace QuabeVik.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// The template ignores both the item and the parent, so each call builds a new control tree.
    /// The bindings inside it reach the item through the data context that the tree inherits.
    /// </summary>
    private IDataTemplate CreateItemCardTemplate() => new FuncDataTemplate<object>((_, _) => BuildItemCard());

    private static FuncTemplate<Panel> ItemsPanelTemplate => new FuncTemplate<Panel>(() => new WrapPanel());

    private Control BuildItemCard()
    {
        // The commands live on the window's DataContext rather than on the item, which is the
        // card's own DataContext, so the command bindings walk up to the nearest Window ancestor.
        var windowContext = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) };

        // The placeholder shows only while Cover is null, and the asset is opened and decoded
        // again for every card that is built.
        var placeholder = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://QuabeVik.App/Assets/me2.png"))),
            Height = 100,
            Opacity = 0.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("Cover") { Converter = ObjectConverters.IsNull },
        };

        // The cover comes after the placeholder in the same Panel, so it draws on top;
        // UniformToFill crops the image to the 150x210 border, and ClipToBounds hides the
        // overflow.
        var cover = new Image
        {
            [!Image.SourceProperty] = new Binding("Cover"),
            Stretch = Stretch.UniformToFill,
        };

        // The empty Binding passes the item itself as the command parameter, and the fully
        // transparent brush still lets the whole area take clicks.
        var card = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Padding = new Thickness(0),
            [!Button.CommandProperty] = new Binding("DataContext.SelectCommand") { RelativeSource = windowContext },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF333333),
                ClipToBounds = true,
                Width = 150,
                Height = 210,
                BorderBrush = new ImmutableSolidColorBrush(0xFF000000),
                BorderThickness = new Thickness(1),
                Child = new Panel { Children = { placeholder, cover } },
            },
        };

        var more = new Button
        {
            Classes = { "iconlist" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            Content = this.FindResource("icon.more"),
            [!Visual.IsVisibleProperty] = new Binding("IsEditable"),
            [!Button.CommandProperty] = new Binding("DataContext.MoreCommand") { RelativeSource = windowContext },
            [!Button.CommandParameterProperty] = new Binding(),
        };

        // The "!" in the binding path negates IsInUse, so delete is disabled while the item is in
        // use and hidden entirely when it is not editable.
        var delete = new Button
        {
            Classes = { "iconlist" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 4, 4),
            Content = this.FindResource("icon.trash"),
            [!Visual.IsVisibleProperty] = new Binding("IsEditable"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsInUse"),
            [!Button.CommandProperty] = new Binding("DataContext.DeleteCommand") { RelativeSource = windowContext },
            [!Button.CommandParameterProperty] = new Binding(),
        };

        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFFF5F5F5),
            Margin = new Thickness(12, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 150,
        };

        // The width of 170 equals the 150-wide card plus the 10-unit left and right margins of the
        // grid, which stacks both icon buttons over the card's corners.
        return new StackPanel
        {
            Width = 170,
            Margin = new Thickness(0, 0, 10, 14),
            Children =
            {
                new Grid
                {
                    Margin = new Thickness(10, 10, 10, 0),
                    Children = { card, more, delete },
                },
                title,
            },
        };
    }
}
