/*
 * Drives the player app headlessly against an in-process RpcServer. OpenAsync shows a MainWindow
 * over a fresh MainViewModel and waits for its Initialization and queued UI jobs, StartDaemon
 * starts the server, and Eventually polls an async condition. The tests check that window size,
 * tray and language choices are stored, that a language change retexts the open window, that
 * settings reach the daemon, and that a dialog appears when no daemon answers. Each test opens a
 * Workspace before anything else, and the saved app.json is read back from under its config
 * folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Newtonsoft.Json.Linq;
using QuabeVik.App.I18n;
using QuabeVik.App.ViewModels;
using QuabeVik.App.Views;
using QuabeVik.Daemon;
using QuabeVik.Daemon.Ble;
using QuabeVik.Daemon.Effects;
using QuabeVik.Daemon.Ws;

namespace QuabeVik.Tests;

/// <summary>The player app's MainWindow and MainViewModel joined as App joins them.</summary>
public class AppTests
{
    internal static async Task<(MainWindow Window, MainViewModel Vm)> OpenAsync()
    {
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.Initialization;
        // Runs the jobs the view model and window queued on the UI thread, so bindings and any
        // dialog exist before a test inspects them.
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    internal static RpcServer StartDaemon()
    {
        var server = new RpcServer(new VestDevice(), new EffectFrameEncoder(), DaemonConfig.Load());
        // Blocks until StartAsync completes, so the server is listening before any view model or
        // RpcClient tries to connect.
        server.StartAsync().GetAwaiter().GetResult();
        return server;
    }

    /// <summary>
    /// The condition is checked first, with a 50 ms pause after each failed check. The limit counts
    /// tries times 50 ms and ignores the time the condition itself takes. With the 5000 ms default,
    /// check i = 100 still passes (5000 is not above 5000), and the throw comes after check i = 101
    /// fails (5050 &gt; 5000), that is after 102 failed checks.
    /// </summary>
    internal static async Task Eventually(Func<Task<bool>> condition, int timeoutMs = 5000)
    {
        for (var i = 0; !await condition(); i++)
        {
            if (i * 50 > timeoutMs) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    [AvaloniaFact]
    public async Task Start_RemembersWindowSizeAndShowsEveryPage()
    {
        using var ws = new Workspace();
        using var daemon = StartDaemon();
        var (window, vm) = await OpenAsync();
        vm.SaveWindowSize(1234, 777);
        vm.CloseToTray = false;

        // A second view model reads the settings back, so this proves the size and the tray choice
        // were stored, not only held by vm.
        var again = new MainViewModel();
        Assert.Equal((1234d, 777d, false), (again.WindowWidth, again.WindowHeight, again.CloseToTray));
        vm.NavDeviceCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Each page's controls are visible only while that page is shown, as the check at 411
        // confirms after switching to settings.
        Assert.True(window.FindControl<Button>("GuideOperateButton")!.IsEffectivelyVisible);
        vm.NavSettingsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.FindControl<Slider>("GuideElecSlider")!.IsEffectivelyVisible);
        Assert.False(window.FindControl<Button>("GuideOperateButton")!.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Language_RetextsTheWindowAtOnceAndIsRemembered()
    {
        using var ws = new Workspace();
        using var daemon = StartDaemon();
        // Serves a catalogue of one game, so UninstalledGames.Single() below cannot fail on a
        // count.
        GamesTests.Serve(GamesTests.Game(1, "Sky Arena"));
        var (window, vm) = await OpenAsync();
        // Opening the game shows its detail page, which supplies the Install, folder and
        // launch-mode texts checked below.
        await vm.OpenAppCommand.ExecuteAsync(vm.UninstalledGames.Single());
        vm.SaveWindowSize(1100, 700);
        var settingsNav = window.FindControl<Button>("GuideSettingsNav")!;
        // Localizer.Instance is shared by every test, so the starting language is kept and put
        // back in finally even when an assertion fails.
        var chinese = vm.SelectedLanguage;
        try
        {
            vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "en");
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Settings", settingsNav.Content);
            var shown = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
            Assert.Contains("Game folder not set", shown);
            Assert.Contains("Install", shown);
            Assert.Contains("Direct", shown); // the launch-mode box's choice
            // The language and window width are written to app.json at once, under the keys
            // language and window_width.
            var saved = JObject.Parse(File.ReadAllText(ws.Path("config", "quabevik", "app.json")));
            Assert.Equal(("en", 1100), (saved.Value<string>("language"), saved.Value<int>("window_width")));
        }
        finally
        {
            vm.SelectedLanguage = chinese;
        }
        Dispatcher.UIThread.RunJobs();
        // After the language is restored, the nav button shows whatever the localizer gives for
        // its key, whichever language that is.
        Assert.Equal(Localizer.Instance["nav_settings"], settingsNav.Content);
    }

    [AvaloniaFact]
    public async Task Settings_ElectricalAndWorkspaceReachTheDaemon()
    {
        using var ws = new Workspace();
        using var daemon = StartDaemon();
        using var client = await RpcClient.ConnectAsync();
        var (_, vm) = await OpenAsync();
        // Replaces the folder picker so PickWorkspaceCommand gets a fixed path without opening a
        // dialog.
        vm.PickFolderRequested = () => Task.FromResult<string?>(ws.Path("games-data"));

        vm.Electrical = 700;
        // Setting Electrical sends the value to the daemon without awaiting it, so the test polls
        // until get_electrical reports it.
        await Eventually(async () => await client.CallAsync("get_electrical") == "700");
        await vm.PickWorkspaceCommand.ExecuteAsync(null);
        Assert.Equal((ws.Path("games-data"), ws.Path("games-data")), (vm.Workspace, await client.CallAsync("get_workspace")));
        await vm.ResetWorkspaceCommand.ExecuteAsync(null);
        // Resetting clears the daemon's workspace to an empty string.
        Assert.Equal("", await client.CallAsync("get_workspace"));

        // A fresh view model gets 700 back once initialized, so the value was stored, not only
        // held by the first instance.
        var reopened = new MainViewModel();
        await reopened.Initialization;
        Assert.Equal(700, reopened.Electrical);
    }

    [AvaloniaFact]
    public async Task DaemonNotRunning_ShowsAMessageDialog()
    {
        using var ws = new Workspace();
        // No daemon is started here, so initialization fails to reach one.
        var (window, vm) = await OpenAsync();

        var dialog = Assert.IsType<MessageDialog>(Assert.Single(window.OwnedWindows));
        Assert.Equal(Localizer.Instance["msg_daemon_down"], dialog.FindControl<TextBlock>("MessageText")!.Text);
        dialog.Close();
        // The first dialog has been closed, so a single owned window after TestCommand means the
        // command reports the unreachable daemon with a dialog of its own.
        await vm.TestCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Single(window.OwnedWindows);
    }
}
