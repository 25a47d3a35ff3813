/*
 * Builds the panels and item templates for two item lists in the main window in code: a grid of
 * toggle cells and a row of timeline ticks. Each cell button takes its enabled state and opacity
 * from the item's IsActive and its fill colour from IsChecked. Clicking a cell runs
 * ToggleCellCommand, found on the enclosing ItemsControl's data context, and passes the clicked
 * item. Each tick shows the item's Label above a short vertical mark.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using QuabeVik.Editor.ViewModels;

namespace QuabeVik.Editor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Target is a function, so the control is looked up only when it is called, and the result may
    /// be null.
    /// </summary>
    private sealed record GuideStep(
        string Content,
        Func<Control?> Target);

    private static ITemplate<Panel?> CreateCellGridPanel()
    {
        // The 4 columns and 5 rows give 20 slots of equal size for the cells.
        return new FuncTemplate<Panel?>(() => new UniformGrid
        {
            Columns = 4,
            Rows = 5
        });
    }

    private static IDataTemplate CreateCellTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var cell = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            cell.Classes.Add("cell");
            // IsActive drives both IsEnabled and Opacity, so an inactive cell is dimmed and cannot
            // be clicked.
            cell.Bind(InputElement.IsEnabledProperty, new Binding("IsActive"));
            cell.Bind(Visual.OpacityProperty, new Binding("IsActive")
            {
                Converter = Converters.ActiveToOpacity
            });
            // The button's own DataContext is the item, so the command has to be read from the
            // nearest ItemsControl's DataContext instead.
            cell.Bind(Button.CommandProperty, new Binding("DataContext.ToggleCellCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A binding with an empty path yields the item itself, which tells the command which
            // cell to toggle.
            cell.Bind(Button.CommandParameterProperty, new Binding());

            var block = new Rectangle
            {
                Width = 26,
                Height = 33,
                RadiusX = 4,
                RadiusY = 4
            };
            block.Bind(Shape.FillProperty, new Binding("IsChecked")
            {
                Converter = Converters.CheckedToBrush
            });
            cell.Content = block;

            return cell;
        });
    }

    private static ITemplate<Panel?> CreateTimelinePanel()
    {
        // A Canvas places children only by the Canvas.Left and Canvas.Top attached properties, so
        // a tick without them sits at the origin.
        return new FuncTemplate<Panel?>(() => new Canvas());
    }

    private static IDataTemplate CreateTickTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var tick = new StackPanel();

            var label = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#7A7A7A"),
                Margin = new Thickness(2, 2, 0, 0)
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            tick.Children.Add(label);

            tick.Children.Add(new Rectangle
            {
                Width = 1,
                Height = 8,
                Fill = Brush.Parse("#3A3A3A"),
                HorizontalAlignment = HorizontalAlignment.Left
            });

            return tick;
        });
    }
}
