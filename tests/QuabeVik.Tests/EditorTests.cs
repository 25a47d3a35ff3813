using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using IxreZa;
using Newtonsoft.Json.Linq;
using QuabeVik.Daemon;
using QuabeVik.Daemon.Ble;
using QuabeVik.Daemon.Effects;
using QuabeVik.Daemon.Ws;
using QuabeVik.Editor.ViewModels;
using QuabeVik.Editor.Views;

namespace QuabeVik.Tests;

/// <summary>The editor's window and view model as its App joins them from the command line.</summary>
public class EditorTests
{
    private static (MainWindow Window, EditorViewModel Vm) Open(params string[] args)
    {
        var window = QuabeVik.Editor.App.CreateMainWindow(args);
        window.Show();
        Dispatch();
        return (window, (EditorViewModel)window.DataContext!);
    }

    private static void Dispatch() => Avalonia.Threading.Dispatcher.UIThread.RunJobs();

    private static List<NumericUpDown> InspectorNumbers(MainWindow w) =>
        w.FindControl<StackPanel>("GuideInspectorPanel")!.GetLogicalDescendants().OfType<NumericUpDown>().ToList();

    private static Point Center(Visual v, Visual root, double dx = 0) => v.TranslatePoint(new Point(v.Bounds.Width / 2 + dx, v.Bounds.Height / 2), root)!.Value;

    /// <summary>Runs the command of the window's button that shows this text, as a click does.</summary>
    private static void Click(Window w, string text) =>
        w.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text)).Command!.Execute(null);

    [AvaloniaFact]
    public void BuildEffect_TracksPointsInspectorDragAndRuler()
    {
        var (w, vm) = Open();
        vm.AddShakeCommand.Execute(null);
        vm.ToggleCellCommand.Execute(vm.FrontCells[3]);
        vm.ToggleCellCommand.Execute(vm.BackCells[0]);
        vm.ToggleCellCommand.Execute(vm.LeftElec); // not a shake point: ignored
        var shake = vm.SelectedTrack!;
        Assert.Equal([(short)3, (short)100], shake.Model.index.Keys.Order());

        var numbers = InspectorNumbers(w); // start, end, interval, start intensity, end intensity
        numbers[1].Value = 3000;
        numbers[3].Value = 80;
        Dispatch();
        Assert.Equal((3000, 80, 1420), (shake.EndTime, shake.StartIntensity, vm.TimelineWidth));
        vm.AddElectricalCommand.Execute(null);
        Assert.Equal("电刺激", vm.SelectedTrack!.Kind);
        vm.ToggleCellCommand.Execute(vm.RightElec);
        vm.ToggleCellCommand.Execute(vm.FrontCells[0]);
        Assert.Equal([(short)100], vm.SelectedTrack.Model.index.Keys);
        w.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = false;
        InspectorNumbers(w)[2].Value = 30;
        Dispatch();
        Assert.Equal((false, 30), (vm.SelectedTrack.Once, vm.SelectedTrack.Interval));

        vm.CloneSelectedCommand.Execute(null);
        Assert.Equal(3, vm.Tracks.Count);
        vm.DeleteSelectedCommand.Execute(null);
        Assert.Equal(2, vm.Tracks.Count);

        Dispatch();
        var bar = w.GetVisualDescendants().OfType<Border>().First(b => b.DataContext == shake && b.Cursor != null);
        var (from, to) = (Center(bar, w), Center(bar, w, 40)); // 40 px of the scaled lanes
        w.MouseDown(from, MouseButton.Left);
        w.MouseMove(to);
        w.MouseUp(to, MouseButton.Left);
        Dispatch();
        Assert.Equal((100, 3100), (shake.StartTime, shake.EndTime));
        Assert.Equal(3500, vm.Ticks[^1].X / 0.4);
        var tickLefts = w.GetVisualDescendants().OfType<ContentPresenter>().Where(p => p.DataContext is TickMark).Select(Canvas.GetLeft);
        Assert.Equal(vm.Ticks.Select(t => t.X), tickLefts);
        Assert.False(w.GetVisualDescendants().OfType<ContentPresenter>().First(p => p.DataContext is TickMark).FindAncestorOfType<ItemsControl>()!.ClipToBounds);
    }

    [AvaloniaFact]
    public void UndoRedo_ByButtonsAndKeys()
    {
        var (w, vm) = Open();
        vm.EffectName = "boom";
        vm.AddShakeCommand.Execute(null);
        InspectorNumbers(w)[0].Value = 200; // first inspector edit of this selection takes one undo point
        InspectorNumbers(w)[1].Value = 900;
        Dispatch();

        w.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal((0, 500), (vm.SelectedTrack!.StartTime, vm.SelectedTrack.EndTime));
        vm.UndoCommand.Execute(null);
        Assert.Empty(vm.Tracks);
        Assert.False(vm.CanUndo);
        w.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        vm.RedoCommand.Execute(null);
        Assert.Equal((200, 900), (vm.SelectedTrack!.StartTime, vm.SelectedTrack.EndTime));
        Assert.False(vm.CanRedo);
        Assert.Equal("boom", vm.EffectName);
    }

    [AvaloniaFact]
    public void TrackRow_ClampsTimesAndIntensities()
    {
        var (_, vm) = Open();
        vm.AddShakeCommand.Execute(null);
        var row = vm.SelectedTrack!;
        row.StartTime = 800;
        row.EndTime = 100;
        row.StartIntensity = 150;
        row.Interval = -5;
        Assert.Equal((800, 800, 100, 0), (row.StartTime, row.EndTime, row.StartIntensity, row.Interval));
        row.StartTime = -50;
        row.SetStartRaw(2000);
        Assert.Equal(800, row.StartTime);
        row.IntensityModeIndex = 1;
        Assert.True(row.IsFadeVisible);
        row.IntensityModeIndex = 0;
        Assert.False(row.IsFadeVisible);
    }

    private static void Built(EditorViewModel vm, string savePath)
    {
        vm.PickFileRequested = _ => Task.FromResult<string?>(savePath);
        vm.EffectName = "boom";
        vm.AddShakeCommand.Execute(null);
        vm.ToggleCellCommand.Execute(vm.FrontCells[5]);
        vm.SelectedTrack!.IntensityModeIndex = 2;
        vm.SelectedTrack.EndIntensity = 20;
        vm.AddElectricalCommand.Execute(null);
        vm.ToggleCellCommand.Execute(vm.LeftElec);
    }

    [AvaloniaFact]
    public async Task SaveThenOpenFromTheCommandLine_KeepsEveryField()
    {
        using var ws = new Workspace();
        var (w, vm) = Open();
        Built(vm, ws.Path("boom.eff"));
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("已保存", ws.Path("boom.eff")), (vm.StatusText, vm.TitlePath));
        vm.PickFileRequested = _ => Task.FromResult<string?>(ws.Path("copy.eff"));
        Click(w, "另存为");
        Assert.Equal("QuabeVik 效果编辑器 - " + ws.Path("copy.eff"), w.Title);
        Assert.True(File.Exists(ws.Path("boom.eff")) && File.Exists(ws.Path("copy.eff")));

        var (_, reopened) = Open(ws.Path("boom.eff"));
        Assert.Equal("boom", reopened.EffectName);
        var shake = reopened.Tracks.Single(t => !t.IsElectrical).Model;
        Assert.Equal((Eff_IntensityMode.FadeInAndOut, 60, 20, "shake_0"), (shake.IntensityMode, shake.StartIntensity, shake.EndIntensity, shake.EditName));
        Assert.Equal([(short)5], shake.index.Keys);
        var electrical = reopened.Tracks.Single(t => t.IsElectrical).Model;
        Assert.Equal((true, (short)0), (electrical.Once, electrical.index.Keys.Single()));

        File.WriteAllText(ws.Path("bad.eff"), "not an effect");
        var (badWindow, bad) = Open(ws.Path("bad.eff"));
        Assert.StartsWith("载入失败", bad.StatusText);
        bad.PickFileRequested = _ => Task.FromResult<string?>(ws.Path("fresh.eff"));
        Click(badWindow, "保存");
        Assert.NotEmpty(IxreZa.Utils.DataUtils.LoadEffectObject(ws.Path("fresh.eff"))!.Uuid!);
    }

    [AvaloniaFact]
    public async Task PlayAndSaveWithAppId_ReachTheDaemon()
    {
        using var ws = new Workspace();
        var (_, vm) = Open();
        Built(vm, ws.Path("none.eff"));
        await vm.PlayCommand.ExecuteAsync(null);
        Assert.Equal("试播失败:后台服务(quabevik-daemon)未运行", vm.StatusText);

        using var server = new RpcServer(new VestDevice(), new EffectFrameEncoder(), DaemonConfig.Load());
        await server.StartAsync();
        using var subscriber = await RpcClient.ConnectAsync();
        await subscriber.CallAsync("subscribe_feedback");
        await vm.PlayCommand.ExecuteAsync(null);
        Assert.True(vm.IsPlaying);
        var played = JObject.Parse(RpcClient.Decode((await subscriber.ReceiveAsync()).Value<string>("Body")));
        Assert.Equal(["Shake", "Electrical"], played["tracks"]!.Select(t => t.Value<string>("action_type")));

        var path = Path.Combine(Directory.CreateDirectory(EffectLibrary.AppEffectDir("42")).FullName, "boom.eff");
        var (_, forGame) = Open("", "42");
        Built(forGame, path);
        await forGame.SaveCommand.ExecuteAsync(null);
        Assert.Equal("已保存,已应用到游戏", forGame.StatusText);
        using var client = await RpcClient.ConnectAsync();
        var uuid = IxreZa.Utils.DataUtils.LoadEffectObject(path)!.Uuid;
        Assert.Equal("boom", JObject.Parse(await client.CallAsync("seek_by_uuid", "42;" + uuid))["name"]!.ToString());
    }

    [AvaloniaFact]
    public void Guide_WalksSixStepsOverTheRealControls()
    {
        var window = QuabeVik.Editor.App.CreateMainWindow(["--guide"]);
        Assert.True(window.ExitAfterGuide);
        window.ExitAfterGuide = false; // exiting would end the test process
        window.Show();
        Dispatch();
        var overlay = window.FindControl<Grid>("GuideOverlay")!;
        var next = window.FindControl<Button>("GuideNextButton")!;
        var text = window.FindControl<TextBlock>("GuideBubbleText")!;
        Assert.True(overlay.IsVisible);
        var seen = new List<string?>();
        for (var i = 0; i < 6; i++)
        {
            seen.Add(text.Text);
            Assert.Equal(i == 5 ? "完成" : "下一步", next.Content);
            next.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        }
        Assert.Equal(6, seen.Distinct().Count());
        Assert.False(overlay.IsVisible);
    }
}
