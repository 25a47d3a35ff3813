/*
 * Exercises the device page, the BLE discovery dialog, the feedback subscription and window, the
 * wearing notice and the onboarding guide. Tests that need a vest run a DaemonProcess against a
 * VestStandIn and wait for its connected message. The others use the in-process RpcServer and the
 * helpers from AppTests, imported statically. Until wraps Eventually for synchronous conditions
 * with a 30 s limit, which leaves room for the vest's periodic battery reports.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using QuabeVik.App.I18n;
using QuabeVik.App.ViewModels;
using QuabeVik.App.Views;
using static QuabeVik.Tests.AppTests;

namespace QuabeVik.Tests;

/// <summary>The app's device page, its dialogs and windows, and the onboarding guide, as MainWindow joins them.</summary>
public class DeviceTests
{
    /// <summary>
    /// With 30000 ms, Eventually throws when i = 601 (30050 &gt; 30000), that is after 602 failed
    /// checks about 50 ms apart.
    /// </summary>
    private static Task Until(Func<bool> condition) => Eventually(() => Task.FromResult(condition()), 30000);

    [AvaloniaFact]
    public async Task DevicePage_ShowsTheVest_TestsAndDisconnectsIt()
    {
        using var ws = new Workspace();
        using var vest = new VestStandIn();
        using var daemon = new DaemonProcess(ws, vest);
        await daemon.WaitForOutputAsync("已连接");
        var (_, vm) = await OpenAsync();
        await Until(() => vm.LeftBattery != null); // the vest reports its batteries every 2 s

        Assert.Equal((true, "Quabevik_C0FFEE", "ME01", 100, 75, 50, true),
            (vm.IsConnected, vm.DeviceName, vm.VestStyle, vm.VestBattery, vm.LeftBattery, vm.RightBattery, vm.HasBluetooth));
        await vm.TestCommand.ExecuteAsync(null);
        await Until(() => File.ReadAllText(vest.WritesLog).StartsWith("6868010200"));
        await vm.DisconnectCommand.ExecuteAsync(null);
        await Until(() => !vm.IsConnected);
    }

    [AvaloniaFact]
    public async Task DiscoverDialog_ListsVestsNotConnected_AndClosesOnceTheChosenOneIs()
    {
        using var ws = new Workspace();
        using var vest = new VestStandIn();
        using var daemon = new DaemonProcess(ws, vest);
        await daemon.WaitForOutputAsync("已连接");
        var (window, vm) = await OpenAsync();

        // A scan while the vest is connected ends with no devices, so a connected vest is not
        // offered again.
        var connected = new DiscoverBleViewModel(vm.Client);
        await Until(() => !connected.IsScanning);
        Assert.True(connected.DevicesEmpty); // the connected vest is not offered again
        // Disconnecting first makes the vest discoverable for the dialog opened next.
        await vm.DisconnectCommand.ExecuteAsync(null);

        vm.DiscoverCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // DiscoverCommand opens the dialog as a window owned by the main window, with its own
        // DiscoverBleViewModel as DataContext.
        var dialog = Assert.IsType<DiscoverBleDialog>(Assert.Single(window.OwnedWindows));
        var discover = (DiscoverBleViewModel)dialog.DataContext!;
        await Until(() => !discover.IsScanning);
        var found = Assert.Single(discover.Devices);
        Assert.Equal(("Quabevik_C0FFEE", "C0:FF:EE:00:00:01"), (found.Name, found.Mac));
        await discover.ConnectCommand.ExecuteAsync(found);
        Dispatcher.UIThread.RunJobs();
        // Connecting to the chosen vest closes the dialog, even before vm sees the connection,
        // which is polled next.
        Assert.Empty(window.OwnedWindows);
        await Until(() => vm.IsConnected);
    }

    [AvaloniaFact]
    public async Task DiscoverDialog_WithNoBus_EndsEmptyAndFreesTheClient()
    {
        using var ws = new Workspace();
        using var daemon = StartDaemon(); // no bus: its scan fails and is never answered
        using var client = await RpcClient.ConnectAsync();
        var (_, vm) = await OpenAsync();

        var discover = new DiscoverBleViewModel(vm.Client);
        await Until(() => !discover.IsScanning);
        Assert.True(discover.DevicesEmpty);
        // Set after a scan that was never answered, the new value still reaches the daemon, which
        // shows the scan's failure left the shared client usable.
        vm.Electrical = 300;
        await Eventually(async () => await client.CallAsync("get_electrical") == "300");
    }

    [Fact]
    public async Task FeedbackSubscription_OutlivesAHandlerThatFails()
    {
        using var ws = new Workspace();
        using var server = StartDaemon();
        var feedback = new QuabeVik.App.Services.FeedbackClient();
        var received = 0;
        // The handler throws only on the first effect. A count of 2 at 703 therefore proves the
        // subscription kept delivering after a handler failed.
        feedback.EffectReceived += _ => { if (Interlocked.Increment(ref received) == 1) throw new InvalidOperationException(); };
        await feedback.StartAsync();
        using var client = await RpcClient.ConnectAsync();
        // Leaves time for the subscription to register before the first effect is played.
        await Task.Delay(300);

        foreach (var uuid in new[] { "a", "b" })
        {
            // A minimal effect with only a uuid and no tracks is enough to fire EffectReceived.
            await client.CallAsync("play_effect_by_content", $"{{\"uuid\":\"{uuid}\",\"tracks\":[]}}");
            await Task.Delay(50);
        }
        await Eventually(() => Task.FromResult(received == 2));
        feedback.Stop();
    }

    [AvaloniaFact]
    public async Task FeedbackWindow_LightsTheDotsOfEveryEffectPlayed()
    {
        using var ws = new Workspace();
        using var server = StartDaemon();
        var window = new FeedbackWindow();
        window.Show();
        var preview = (VestPreviewViewModel)window.DataContext!;
        using var client = await RpcClient.ConnectAsync();
        await Task.Delay(300); // the window subscribes as it opens

        // Three tracks: front dot 0 and back dot 5 (index 105) at a constant 80, dot 19 fading
        // from 100 to 0 over 5 s, and an electrical track on index 100 at 60.
        await client.CallAsync("play_effect_by_content",
            "{\"name\":\"n\",\"uuid\":\"u\",\"tracks\":[" +
            "{\"start_time\":0,\"end_time\":5000,\"start_intensity\":80,\"end_intensity\":80,\"intensity_mode\":\"Const\",\"action_type\":\"Shake\",\"index\":[0,105]}," +
            "{\"start_time\":0,\"end_time\":5000,\"start_intensity\":100,\"end_intensity\":0,\"intensity_mode\":\"Fade\",\"action_type\":\"Shake\",\"index\":[19]}," +
            "{\"start_time\":0,\"end_time\":5000,\"start_intensity\":60,\"end_intensity\":60,\"intensity_mode\":\"Const\",\"action_type\":\"Electrical\",\"index\":[100]}]}");
        await Until(() => preview.FrontDots[0].Level > 0);

        // Levels are intensity over 100. Index 105 lights BackDots[5], so back dots are addressed
        // from 100 up. Dot 1 was never named and stays at 0.
        Assert.Equal((0.8, 0.8, 0.0), (preview.FrontDots[0].Level, preview.BackDots[5].Level, preview.FrontDots[1].Level));
        // Electrical index 100 sets only the back value, 60 giving 0.6.
        Assert.Equal((0.0, 0.6), (preview.ElectricalFront, preview.ElectricalBack));
        await Task.Delay(300);
        var fading = preview.FrontDots[19].Level;
        // About 300 ms into the fade from 100 to 0, the level lies between 0.5 and 0.99, and 300
        // ms later it is lower still.
        Assert.InRange(fading, 0.5, 0.99);
        await Task.Delay(300);
        Assert.True(preview.FrontDots[19].Level < fading);
        window.Close();
        // Closing the window clears the dots.
        Assert.Equal(0, preview.FrontDots[0].Level);
    }

    [AvaloniaFact]
    public void WearingNotice_ShowsTheNoticeOfTheCurrentLanguage()
    {
        var chinese = Localizer.Instance.Current;
        try
        {
            Localizer.Instance.Current = Localizer.Instance.Languages.Single(l => l.Code == "en");
            // The notice's texts are the TextBlocks of ContentPanel, in order: title, list and
            // warning.
            var texts = new WearingNoticeWindow().FindControl<StackPanel>("ContentPanel")!.Children.OfType<TextBlock>().ToList();

            Assert.Equal(("Wearing notice", Avalonia.Media.FontWeight.Bold), (texts[0].Text, texts[0].FontWeight));
            Assert.Equal(3, texts[1].Text!.Split('\n').Length); // the three list items, a line each
            Assert.Equal(Avalonia.Media.FontWeight.Normal, texts[1].FontWeight);
            Assert.StartsWith("Do not use", texts[2].Text);
        }
        finally
        {
            Localizer.Instance.Current = chinese;
        }
    }

    [AvaloniaFact]
    public async Task Guide_RunsAtFirstStart_AndAReplayEndsInTheEditorsGuide()
    {
        using var ws = new Workspace();
        using var server = StartDaemon();
        GamesTests.Serve(GamesTests.Game(1, "Sky Arena"));
        var editorArgs = ws.FakeEditor();
        var (window, vm) = await OpenAsync();
        var overlay = window.FindControl<Grid>("GuideOverlay")!;
        var next = window.FindControl<Button>("GuideNextButton")!;
        void Next() => next.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        // In a new workspace the guide has not been seen, so the overlay opens at first start.
        Assert.True(overlay.IsVisible);
        Next(); // the operate button is on the device page
        Assert.True(vm.IsDevicePage);
        Next();
        Next(); // the electrical slider is on the settings page
        Assert.True(vm.IsSettingsPage);
        Next(); // the search box
        Next(); // the launch modes, on the first game's detail page
        Assert.True(vm.IsDetailPage);
        Assert.True(window.FindControl<ComboBox>("GuideLaunchModeOption")!.IsEffectivelyVisible);
        Next();
        // The last Next closes the overlay and stores GuideSeen, which a fresh view model reads
        // back.
        Assert.False(overlay.IsVisible);
        Assert.True(new MainViewModel().GuideSeen);
        // Finishing the first-start tour does not start the editor.
        Assert.False(File.Exists(editorArgs));

        vm.ReplayGuideCommand.Execute(null);
        Assert.True(overlay.IsVisible);
        window.FindControl<Button>("GuideSkipButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => File.Exists(editorArgs));
        // Skipping a replayed tour starts the editor with only --guide. The editor's
        // CreateMainWindow reads that flag to run its own tour and then exit.
        Assert.Equal("--guide", File.ReadAllText(editorArgs).Trim());
    }
}
