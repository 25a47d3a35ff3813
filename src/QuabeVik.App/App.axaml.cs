/*
 * Boots the desktop UI and manages the lifetime of a background daemon around it. On framework
 * start it launches the daemon, first through a systemd user unit and otherwise by starting a
 * binary directly, then builds the main window from MainViewModel and adds a tray icon. Closing
 * the window either hides it to the tray or stops the daemon, depending on the view model's
 * CloseToTray flag and on _forceExit, which only the tray's exit item sets. StopDaemon tears down
 * both the systemd unit and any process this class started itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using System.Diagnostics;
using QuabeVik.App.I18n;
using QuabeVik.App.ViewModels;
using QuabeVik.App.Views;

namespace QuabeVik.App;

public class App : Application
{
    /// <summary>
    /// Set by the tray exit item so the Closing handler stops the daemon instead of hiding to the
    /// tray.
    /// </summary>
    private bool _forceExit;
    /// <summary>
    /// Holds the daemon only when it was launched directly; it stays null when systemd started it
    /// and is reset to null by StopDaemon.
    /// </summary>
    private Process? _directDaemonProcess;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            StartDaemon();

            var vm = new MainViewModel();
            var window = new MainWindow { DataContext = vm };
            // Clamps the saved size to the window's minimum; for example, a stored width of 300
            // with a MinWidth of 600 opens at 600.
            window.Width = Math.Max(vm.WindowWidth, window.MinWidth);
            window.Height = Math.Max(vm.WindowHeight, window.MinHeight);
            desktop.MainWindow = window;

            SetupTray(desktop, window, vm);

            window.Closing += (_, e) =>
            {
                // Size is saved only in the Normal state, so a maximized or minimized size never
                // overwrites the stored one.
                if (window.WindowState == WindowState.Normal)
                    vm.SaveWindowSize(window.Width, window.Height);
                if (!_forceExit && vm.CloseToTray)
                {
                    // Cancelling the close keeps the app and daemon running; the tray menu then
                    // restores the window or exits.
                    e.Cancel = true;
                    window.Hide();
                }
                else
                    StopDaemon();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void StopDaemon()
    {
        // Stop via systemd
        try
        {
            // The systemd stop is always attempted, whether or not systemd started the daemon,
            // with the wait capped at 3 s.
            var stopPsi = new ProcessStartInfo("systemctl", "--user stop quabevik-daemon")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var stopProcess = Process.Start(stopPsi);
            stopProcess?.WaitForExit(3000);
        }
        catch { }

        // Stop directly started daemon
        try
        {
            var process = _directDaemonProcess;
            // Nothing more to do when the daemon came from systemd or has already exited.
            if (process is null || process.HasExited) return;

            // Signal it to stop gracefully (SIGTERM)
            try
            {
                // Sends SIGTERM through the kill command to allow a graceful shutdown before the
                // forced Kill below.
                var psi = new ProcessStartInfo("kill", $"-TERM {process.Id}")
                {
                    UseShellExecute = false,
                };
                using var killProcess = Process.Start(psi);
                killProcess?.WaitForExit(1000);
            }
            catch { }

            // Gives the daemon 5 s to exit after SIGTERM, then kills it forcibly.
            if (!process.WaitForExit(5000))
                process.Kill();
        }
        catch { }
        finally { _directDaemonProcess = null; }
    }

    /// <summary>
    /// The direct launch happens only when systemd fails, the path variable names an existing file,
    /// and no QuabeVik.Daemon process is already running.
    /// </summary>
    private void StartDaemon()
    {
        // Try systemd user service first: systemctl --user start quabevik-daemon
        if (TryStartViaSystemd()) return;

        // Fallback: start directly via dotnet binary
        var daemonPath = Environment.GetEnvironmentVariable("QUABEVIK_DAEMON_PATH");
        // Without a path naming an existing file there is no fallback, and the app runs without
        // starting a daemon.
        if (string.IsNullOrEmpty(daemonPath) || !System.IO.File.Exists(daemonPath)) return;

        var existing = Process.GetProcessesByName("QuabeVik.Daemon");
        // Skips launching when any process with this name is already running, so a second daemon
        // is not started.
        if (existing.Length > 0) return;

        try
        {
            _directDaemonProcess = Process.Start(new ProcessStartInfo(daemonPath)
            {
                UseShellExecute = false,
            });
        }
        catch { }
    }

    private static bool TryStartViaSystemd()
    {
        try
        {
            var psi = new ProcessStartInfo("systemctl", "--user start quabevik-daemon")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(psi);
            if (process is null) return false;
            process.WaitForExit(3000);
            // If systemctl has not exited within 3 s, reading ExitCode throws and the catch
            // reports failure, which sends StartDaemon to the direct fallback.
            return process.ExitCode == 0;
        }
        catch { return false; }
    }

    private void SetupTray(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window, MainViewModel vm)
    {
        // Create tray icon
        var trayIcon = new TrayIcon { ToolTipText = "QuabeVik Player", IsVisible = true };
        try
        {
            // A missing or unreadable icon is ignored, leaving the tray entry without an image but
            // still usable.
            trayIcon.Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://QuabeVik.App/Assets/icon.png")));
        }
        catch { }

        // Context menu
        var menu = new NativeMenu();
        // Menu labels are read once from the localizer here.
        var showItem = new NativeMenuItem(Localizer.Instance["tray_show"]);
        showItem.Click += (_, _) => { ShowMainWindow(); };
        var exitItem = new NativeMenuItem(Localizer.Instance["tray_exit"]);
        exitItem.Click += (_, _) =>
        {
            // Set before Shutdown so the Closing handler, when it runs for this window, stops the
            // daemon rather than hiding it.
            _forceExit = true;
            desktop.Shutdown();
        };
        menu.Items.Add(showItem);
        menu.Items.Add(exitItem);
        trayIcon.Menu = menu;

        trayIcon.Clicked += (_, _) => ShowMainWindow();

        void ShowMainWindow()
        {
            window.Show();
            // Resetting the state restores a minimized window; Activate then brings it to the
            // front.
            window.WindowState = WindowState.Normal;
            window.Activate();
        }

        // Registers the tray icon on the application itself, so it exists whether the main window
        // is shown or hidden.
        TrayIcon.SetIcons(this, new TrayIcons { trayIcon });
    }
}
