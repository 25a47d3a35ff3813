using System;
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

    /// <summary>
    /// Loads the paired XAML markup into this window.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
