/*
 * Lets XAML show a string for a key that updates itself when the language changes. The binding
 * watches the localizer's Current property, and each change is turned into a new lookup of Key.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace QuabeVik.App.I18n;

/// <summary>
/// XAML 标记扩展：<c>Text="{loc:Localize Nav_Overview}"</c>。
/// 绑定到 <see cref="Localizer.Current"/>，语言切换时重新取 <see cref="Key"/> 对应的本地化文本。
/// </summary>
public class LocalizeExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocalizeExtension() { }

    public LocalizeExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The converter ignores the new language value it is given and reads Key at the moment of
        // conversion.
        return new Binding(nameof(Localizer.Current))
        {
            Source = Localizer.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<LangOption, string>(
                _ => Localizer.Instance[Key]
            )
        };
    }
}
