/*
 * Static converters for bindings. Bool flags become a brush, a localized install or reinstall
 * label, or a left margin. Double levels become opacity, scale or an interpolated color. Each
 * level converter clamps its input to 0..1 first, so out-of-range values give the end results.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using QuabeVik.App.I18n;

namespace QuabeVik.App.ViewModels;

public static class Converters
{
    public static readonly IValueConverter BoolToStatusBrush =
        new FuncValueConverter<bool, IBrush>(connected =>
            connected ? new SolidColorBrush(Color.Parse("#4CAF50")) : new SolidColorBrush(Color.Parse("#9E9E9E")));

    public static readonly IValueConverter InstallOrReinstall =
        new FuncValueConverter<bool, string>(installed => Localizer.Instance[installed ? "card_reinstall" : "card_install"]);

    public static readonly IValueConverter ErrorOrNormalBrush =
        new FuncValueConverter<bool, IBrush>(isError =>
            isError ? new SolidColorBrush(Color.Parse("#F04A4A")) : new SolidColorBrush(Color.Parse("#E0F5F5F5")));

    /// <summary>
    /// Maps the clamped level onto 0.14 to 1.0, so a level of 0 still leaves the target faintly
    /// visible; 0.5 gives 0.57.
    /// </summary>
    public static readonly IValueConverter LevelToOpacity =
        new FuncValueConverter<double, double>(level => 0.14 + 0.86 * Math.Clamp(level, 0, 1));

    public static readonly IValueConverter LevelToScaleFactor =
        new FuncValueConverter<double, double>(level => 0.35 + 0.65 * Math.Clamp(level, 0, 1));

    public static readonly IValueConverter HasLeftToRightIconMargin =
        new FuncValueConverter<bool, Thickness>(hasLeft => hasLeft ? new Thickness(14, 0, 0, 0) : new Thickness(0));

    public static readonly IValueConverter LevelToBrush =
        new FuncValueConverter<double, IBrush>(level =>
        {
            var lv = Math.Clamp(level, 0, 1);
            // Each channel moves linearly between two endpoints; level 0.5 gives r 24, g 156.5
            // truncated to 156 by the byte cast, and b 88.
            var r = 46 + (2 - 46) * lv;
            var g = 74 + (239 - 74) * lv;
            var b = 68 + (108 - 68) * lv;
            return new SolidColorBrush(Color.FromRgb(
                (byte)r, (byte)g, (byte)b));
        });
}
