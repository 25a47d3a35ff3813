/*
 * Entry point that installs crash logging and then starts Avalonia with the classic desktop
 * lifetime, which runs App. Unhandled exceptions and unobserved task exceptions are appended with
 * a timestamp to crash.log under the user's application-data folder.
 */
using Avalonia;
using System;
using System.IO;
using System.Threading.Tasks;

namespace QuabeVik.App;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Hooked first so exceptions thrown during Avalonia startup are also logged.
        SetupCrashLogging();
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private static void SetupCrashLogging()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogCrash("UnhandledException", e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash("UnobservedTaskException", e.Exception);
            // Marks the exception as observed once it has been logged.
            e.SetObserved();
        };
    }

    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quabevik");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "crash.log");
            // Appends rather than overwrites, so earlier crashes are kept; a null exception leaves
            // the text after the source empty, and any write failure is swallowed.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}\n\n");
        }
        catch { }
    }
}
