/*
 * Static Avalonia value converters that turn view-model values into margins, brushes and
 * opacities. Each is a stateless FuncValueConverter that bindings reference directly.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia;

namespace QuabeVik.Editor.ViewModels;

public static class Converters
{
    /// <summary>
    /// Only the left edge is set, e.g. 40 gives a margin of 40,0,0,0.
    /// </summary>
    public static readonly IValueConverter XToLeftMargin =
        new FuncValueConverter<double, Thickness>(x => new Thickness(x, 0, 0, 0));

    /// <summary>
    /// Each conversion parses the colour string and allocates a new brush.
    /// </summary>
    public static readonly IValueConverter CheckedToBrush =
        new FuncValueConverter<bool, IBrush>(check =>
            new SolidColorBrush(Color.Parse(check ? "#20d985" : "#797979")));

    /// <summary>active → 不透明度：高亮点不透明，其余淡化。</summary>
    public static readonly IValueConverter ActiveToOpacity =
        new FuncValueConverter<bool, double>(active => active ? 1.0 : 0.28);

    /// <summary>震动/电刺激色块区分。(Vib=#20d985, Elec=#E8A33D)。</summary>
    public static readonly IValueConverter KindToBrush =
        new FuncValueConverter<bool, IBrush>(isElec =>
            new SolidColorBrush(Color.Parse(isElec ? "#E8A33D" : "#20d985")));
}
