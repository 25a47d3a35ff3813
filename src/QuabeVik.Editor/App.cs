/*
 * Sets up the editor's Avalonia application with the dark Fluent theme. Under the classic desktop
 * lifetime only, it builds the main window from the command-line arguments.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using QuabeVik.Editor.ViewModels;
using QuabeVik.Editor.Views;

namespace QuabeVik.Editor;

public class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow(desktop.Args ?? []);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The effect file and the game's app id come from the command line; --guide runs the tour, then exits.</summary>
    public static MainWindow CreateMainWindow(string[] args)
    {
        var guide = args.Contains("--guide");
        // The flag is removed before the positional arguments are read, so it may stand anywhere.
        // For "x.eff --guide 42", files is ["x.eff", "42"]. A missing argument reaches
        // EditorViewModel as null through ElementAtOrDefault.
        var files = args.Where(a => a != "--guide").ToArray();
        return new MainWindow
        {
            DataContext = new EditorViewModel(files.ElementAtOrDefault(0), files.ElementAtOrDefault(1)),
            ForceGuide = guide,
            ExitAfterGuide = guide,
        };
    }
}
