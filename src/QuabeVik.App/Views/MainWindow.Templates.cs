using System;
using System.Collections.Generic;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using QuabeVik.App.I18n;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Runtime.Versioning;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using QuabeVik.App.Services;
using QuabeVik.App.ViewModels;

namespace QuabeVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One tour step: the content key, a lazily resolved target control that may be null, and a
    /// preparation action run with an argument.
    /// </summary>
    private sealed record GuideStep(string ContentKey, Func<Control?> Target, Action<object?> Prepare);

    /// <summary>The game lists' card.</summary>
    public static IDataTemplate GameCardTemplate { get; } = new FuncDataTemplate<GameCardItem>((_, _) => BuildGameCard());

    /// <summary>The game's effect row (edit, revert, play).</summary>
    public static IDataTemplate EffectRowTemplate { get; } = new FuncDataTemplate<EffectItem>((_, _) => (Control)TemplateBuilders.BuildEffectRow(null!));

    /// <summary>The language ComboBox's item.</summary>
    public static IDataTemplate LanguageItemTemplate { get; } = new FuncDataTemplate<LangOption>((_, _) => (Control)TemplateBuilders.BuildLanguageItem(null!));

    private partial class TemplateBuilders
    {
        /// <summary>A provider under which StaticResource in the templates finds the application's resources.</summary>
        private static IServiceProvider CreateContext(IServiceProvider? provider) => new ApplicationResourceContext(provider);
    }

    private sealed class ApplicationResourceContext(IServiceProvider? parent) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        public IEnumerable<object> Parents => Application.Current is { } app ? [app] : [];

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : parent?.GetService(serviceType);
    }
}
