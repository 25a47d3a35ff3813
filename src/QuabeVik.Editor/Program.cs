/*
 * Starts the editor as a desktop app, passing the command-line arguments to Avalonia's classic
 * desktop lifetime.
 */
using System;
using Avalonia;

namespace QuabeVik.Editor;

/// <summary>QuabeVik.Editor [effect.eff] [appId] [--guide]</summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// Uses the detected windowing platform and sends Avalonia's log output to trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
