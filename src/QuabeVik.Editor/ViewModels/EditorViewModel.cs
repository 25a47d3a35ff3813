/*
 * Edits a vibration and shock effect. The current effect lives in an EditorManager. Its tracks are
 * mirrored as TrackRow items, and the touch points of the selected track appear as ShakeCell
 * toggles. Before each mutating command changes anything, it stores a full copy of the effect with
 * PushUndo. Undo and Redo swap whole copies through the manager and then rebuild every row with
 * ReloadFromManager, which also recomputes the timeline ruler. Preview and game refresh go through
 * a DaemonClient. File dialogs are supplied by the view through PickFileRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FlatSharp;
using QuabeVik.Editor.Models;
using QuabeVik.Editor.Services;
using IxreZa;

namespace QuabeVik.Editor.ViewModels;

/// <summary>振动效果编辑器的主 ViewModel。</summary>
public partial class EditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the effect being edited, and rows wrap its track objects, so a change such as
    /// ToggleCell writing to a row's Model changes the effect itself.
    /// </summary>
    private readonly EditorManager _manager = new();
    private readonly DaemonClient _client = new();

    /// <summary>当前效果的所有轨道行(时间轴上展示)。</summary>
    public ObservableCollection<TrackRow> Tracks { get; } = new();

    /// <summary>时间轴顶部的毫秒刻度线。</summary>
    public ObservableCollection<TickMark> Ticks { get; } = new();

    /// <summary>
    /// Pixel width of the timeline canvas, recomputed by RebuildTimeline and never below 1100.
    /// </summary>
    [ObservableProperty] private double _timelineWidth = 1100;

    /// <summary>是否正在试播(驱动播放头动画)。</summary>
    [ObservableProperty] private bool _isPlaying;

    /// <summary>试播播放头的像素位置。</summary>
    [ObservableProperty] private double _playheadX;
    /// <summary>
    /// Timer and timing state for the preview playhead, owned by StartPlayhead.
    /// </summary>
    private DispatcherTimer? _playTimer;
    private long _playStartTick;
    private int _playDuration;

    /// <summary>前面板 20 个震动点(0..19)。</summary>
    public ObservableCollection<ShakeCell> FrontCells { get; } = new();

    /// <summary>背面板 20 个震动点(100..119)。</summary>
    public ObservableCollection<ShakeCell> BackCells { get; } = new();

    /// <summary>左电击模块(固定 id 0)。</summary>
    public ShakeCell LeftElec { get; } = new() { Id = 0, IsElectrical = true };

    /// <summary>右电击模块(固定 id 100)。</summary>
    public ShakeCell RightElec { get; } = new() { Id = 100, IsElectrical = true };

    /// <summary>当前选中的轨道(为 null 表示无选中)。</summary>
    [ObservableProperty] private TrackRow? _selectedTrack;

    /// <summary>是否存在选中轨道。</summary>
    public bool HasSelection => SelectedTrack != null;

    /// <summary>
    /// A new selection refreshes which cells are usable and arms a fresh inspector snapshot, so the
    /// first edit on the newly selected track is undoable on its own.
    /// </summary>
    partial void OnSelectedTrackChanged(TrackRow? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        SyncCellsToSelection();
        MarkNewUndoSession();
    }

    [ObservableProperty] private string _effectName = string.Empty;
    /// <summary>The name lives in the effect itself, so undo and redo snapshots carry it.</summary>
    partial void OnEffectNameChanged(string value) => _manager.Current.name = value;
    [ObservableProperty] private string _titlePath = "未命名效果";
    [ObservableProperty] private string _statusText = string.Empty;

    // ---- 撤销 / 重做 ----
    // 设计:每个 *mutating* 命令在动手前调 PushUndo();inspector 上的"每个字段"默认不入栈
    // (几百次小编辑会爆炸),只在选中新轨道时"标记接下来要有一次 undo snapshot"——嵌入式
    // 记录会在用户改任何属性之前抓一份当前状态。这样 Ctrl+Z = "撤销上一次操作",不会卡在
    // 每个键入字符上。
    //
    // _undo:动手前的"撤销前状态"栈
    // _redo:动手后的"重做前状态"栈 —— Undo 时把当前状态推进 _redo;任何非 Undo/Redo
    //       的 mutating 操作都清空 _redo,避免悬挂分支
    private readonly Stack<EffectEdit_EffectObj> _undo = new();
    private readonly Stack<EffectEdit_EffectObj> _redo = new();

    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;

    /// <summary>当前 inspector 编辑是否需要在第一次属性变化前入栈 undo snapshot。
    /// 选中新轨道时打开;一次编辑被推到栈后关掉。</summary>
    private bool _inspectorUndoPending;

    /// <summary>
    /// Snapshots the effect before a change and clears redo, because a new edit makes the redone
    /// branch unreachable.
    /// </summary>
    public void PushUndo()
    {
        _undo.Push(EffectEdit_EffectObj.Copy(_manager.Current));
        _redo.Clear();
        CanUndo = _undo.Count > 0;
        CanRedo = false;
    }

    private void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        CanUndo = CanRedo = false;
    }

    [RelayCommand]
    private void Undo()
    {
        // With nothing to undo this is a no-op, and the redo stack is left untouched.
        if (_undo.Count == 0) return;
        // The present state goes to redo first so that Redo can return to it.
        _redo.Push(EffectEdit_EffectObj.Copy(_manager.Current));
        _manager.SetCurrent(_undo.Pop());
        // Old rows wrap tracks of the replaced effect, so every row is rebuilt from the restored
        // copy.
        ReloadFromManager();
        CanUndo = _undo.Count > 0;
        CanRedo = _redo.Count > 0;
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(EffectEdit_EffectObj.Copy(_manager.Current));
        _manager.SetCurrent(_redo.Pop());
        ReloadFromManager();
        CanUndo = _undo.Count > 0;
        CanRedo = _redo.Count > 0;
        MarkNewUndoSession();   // 重做后下一次属性编辑要重新抓 snapshot
    }

    /// <summary>把"下一次 mutating inspector 编辑要先抓一份 snapshot"打开。</summary>
    public void MarkNewUndoSession() => _inspectorUndoPending = true;

    /// <summary>inspector 上 mutating 属性被编辑前触发。如果当前会话里还没抓过
    /// snapshot,就现抓一份推进 _undo 栈并清 _redo。</summary>
    private void OnTrackBeforeChange()
    {
        // Only the first inspector edit after a selection or redo pushes a snapshot, so typing
        // several characters into a field is undone by a single Undo.
        if (!_inspectorUndoPending) return;
        PushUndo();
        _inspectorUndoPending = false;
    }

    /// <summary>所有 TrackRow 走这里创建 —— 让 BeforeChange 钩子统一接上。</summary>
    private TrackRow NewRow(EffectEdit_TrackObj model)
        => new(model) { BeforeChange = OnTrackBeforeChange, TimeEdited = RebuildTimeline };

    /// <summary>无参构造:设计器/预览使用。</summary>
    public EditorViewModel() : this(null, null) { }

    /// <summary>打开文件对话框的实现(由 View 层在构造时赋值;返回选中路径或 null)。
    /// bool 参数 true = 另存为/新建(save dialog),false = 打开(open dialog)。</summary>
    public Func<bool, Task<string?>>? PickFileRequested { get; set; }

    /// <summary>当前效果绑定的游戏应用 id(由 CLI 传入);为空时保存按钮不会推到游戏。</summary>
    public string? AppId { get; }

    /// <summary>主构造:可选地打开指定效果文件并绑定游戏应用 id。</summary>
    public EditorViewModel(string? openPath, string? appId = null)
    {
        AppId = appId;
        // Cells must exist before LoadFrom, because selecting the first loaded track calls
        // SyncCellsToSelection on them.
        BuildCells();
        // A missing, nonexistent or unreadable path starts a new, empty effect instead of failing.
        if (!string.IsNullOrEmpty(openPath) && System.IO.File.Exists(openPath))
            LoadFrom(openPath);
        // Starts a new effect whenever the manager still reports no path after the optional load.
        if (_manager.CurrentPath == null)
            NewEffect();
    }

    private void BuildCells()
    {
        // Shake cell 0 and the left electrical module share id 0, as do cell 100 and the right
        // module. A track activates only one of the two kinds, so an id in its index refers to a
        // single cell.
        for (short i = 0; i < 20; i++) FrontCells.Add(new ShakeCell { Id = i });
        for (short i = 0; i < 20; i++) BackCells.Add(new ShakeCell { Id = (short)(100 + i) });
    }

    private IEnumerable<ShakeCell> AllCells()
    {
        foreach (var c in FrontCells) yield return c;
        foreach (var c in BackCells) yield return c;
        yield return LeftElec;
        yield return RightElec;
    }

    /// <summary>按当前选中轨道刷新药丸状态。</summary>
    private void SyncCellsToSelection()
    {
        var m = SelectedTrack?.Model;
        foreach (var c in AllCells())
        {
            // A cell is usable only when its kind matches the selected track: an electrical track
            // enables just the two modules, and any other track enables the 40 shake cells. With
            // no selection, every cell is inactive and unchecked.
            var active = m != null && c.IsElectrical == (m.ActionType == Eff_ActionType.Electrical);
            c.IsActive = active;
            // Checked means the index holds the id with a true value; a missing key or a false
            // value shows as unchecked.
            c.IsChecked = active && m!.index.TryGetValue(c.Id, out var on) && on;
        }
    }

    /// <summary>点击药丸:切换当前轨道的震动位点。点击时记一次撤销快照。</summary>
    [RelayCommand]
    private void ToggleCell(ShakeCell cell)
    {
        var m = SelectedTrack?.Model;
        // Clicks on disabled cells, or with no track selected, change nothing and record no
        // snapshot.
        if (m == null || !cell.IsActive) return;
        PushUndo();
        // Unchecking removes the key instead of storing false.
        if (cell.IsChecked) { m.index.Remove(cell.Id); cell.IsChecked = false; }
        else { m.index[cell.Id] = true; cell.IsChecked = true; }
    }

    [RelayCommand]
    private void NewEffect()
    {
        _manager.NewEffect();
        ReloadFromManager();
        // History is cleared after the reload, so Undo cannot return to the effect that was open
        // before.
        ClearHistory();
        TitlePath = "未命名效果";
    }

    [RelayCommand]
    private void AddShake()
    {
        // The snapshot is taken before the track is added, so Undo removes the whole new track.
        PushUndo();
        var m = _manager.AddShakeTrack();
        var row = NewRow(m);
        Tracks.Add(row);
        SelectedTrack = row;
        RebuildTimeline();
    }

    [RelayCommand]
    private void AddElectrical()
    {
        PushUndo();
        var m = _manager.AddElectricalTrack();
        var row = NewRow(m);
        Tracks.Add(row);
        SelectedTrack = row;
        RebuildTimeline();
    }

    [RelayCommand]
    private void CloneSelected()
    {
        if (SelectedTrack == null) return;
        PushUndo();
        // The clone is looked up by the selected row's Uuid; when the manager returns null, no row
        // is added.
        var m = _manager.CloneTrack(SelectedTrack.Uuid);
        if (m == null) return;
        var row = NewRow(m);
        Tracks.Add(row);
        SelectedTrack = row;
        RebuildTimeline();
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (SelectedTrack == null) return;
        PushUndo();
        _manager.RemoveTrack(SelectedTrack.Uuid);
        Tracks.Remove(SelectedTrack);
        // After a deletion, the selection moves to the first remaining track, or to none when the
        // list is empty.
        SelectedTrack = Tracks.Count > 0 ? Tracks[0] : null;
        RebuildTimeline();
    }

    [RelayCommand]
    private async Task PlayAsync()
    {
        try
        {
            // Any exception from the daemon call shows the failure status, and the playhead starts
            // only after a successful call.
            await _client.CallAsync("play_effect_by_content", _manager.ToPlayJson());
            StatusText = "已试播";
            // The preview length is the latest EndTime among the tracks, or 0 when there are none.
            StartPlayhead(Tracks.Count > 0 ? Tracks.Max(t => t.EndTime) : 0);
        }
        catch
        {
            StatusText = "试播失败:后台服务(quabevik-daemon)未运行";
        }
    }

    private void StartPlayhead(int durationMs)
    {
        // Stopping the previous timer keeps a restarted preview from running two timers at once.
        _playTimer?.Stop();
        // A duration of zero or less ends any earlier preview and shows no animation.
        if (durationMs <= 0) { IsPlaying = false; PlayheadX = 0; return; }
        _playDuration = durationMs;
        _playStartTick = Environment.TickCount64;
        IsPlaying = true;
        // Ticks about every 16 ms at render priority and moves the playhead from elapsed wall
        // time, so a missed tick does not slow the animation.
        _playTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) =>
        {
            var elapsed = (int)(Environment.TickCount64 - _playStartTick);
            // Once the effect's length has passed, the timer resets the playhead and stops itself.
            if (elapsed >= _playDuration) { IsPlaying = false; PlayheadX = 0; _playTimer?.Stop(); return; }
            PlayheadX = elapsed * TrackRow.PxPerMs; // 每 1ms ≈ 0.4px,与时间轴定标一致
        });
        _playTimer.Start();
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (PickFileRequested == null) return;
        var path = await PickFileRequested(false);
        if (string.IsNullOrEmpty(path)) return;
        LoadFrom(path);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A file that already has a path saves in place, and a dialog opens only for an unsaved
        // effect.
        var path = _manager.CurrentPath;
        if (string.IsNullOrEmpty(path))
        {
            if (PickFileRequested == null) return;
            path = await PickFileRequested(true);
            if (string.IsNullOrEmpty(path)) return;
        }
        await SaveToAsync(path);
    }

    [RelayCommand]
    private async Task SaveAsAsync()
    {
        if (PickFileRequested == null) return;
        var path = await PickFileRequested(true);
        if (string.IsNullOrEmpty(path)) return;
        await SaveToAsync(path);
    }

    private async Task SaveToAsync(string path)
    {
        try
        {
            // If saving throws, the title keeps its old value and the daemon is not contacted.
            _manager.Save(path);
            TitlePath = path;
            StatusText = "已保存";
        }
        catch (Exception ex)
        {
            StatusText = $"保存失败:{ex.Message}";
            return;
        }

        // 自动推到游戏:保存成功且带了 appId 才通知 daemon 重载效果库。
        if (!string.IsNullOrEmpty(AppId))
        {
            try
            {
                // If the daemon is unreachable, the file is still saved and only the status text
                // reports that the game was not refreshed.
                await _client.CallAsync("register_app", AppId);
                StatusText = "已保存,已应用到游戏";
            }
            catch
            {
                StatusText = "已保存(后台服务未运行,游戏内暂未刷新)";
            }
        }
    }

    private void LoadFrom(string path)
    {
        try
        {
            // If Load throws, the rows, history and title of this view model stay as they were,
            // and only the status text changes.
            _manager.Load(path);
            ReloadFromManager();
            ClearHistory();
            TitlePath = path;
            StatusText = "已载入";
        }
        catch (Exception ex) { StatusText = $"载入失败:{ex.Message}"; }
    }

    private void ReloadFromManager()
    {
        Tracks.Clear();
        // Rows follow the enumeration order of trackList.Values.
        foreach (var t in _manager.Current.trackList.Values)
            Tracks.Add(NewRow(t));
        // The setter writes the same name back into the effect.
        EffectName = _manager.Current.name;
        SelectedTrack = Tracks.Count > 0 ? Tracks[0] : null;
        RebuildTimeline();
    }

    public void ResetHistory() => ClearHistory();

    public void RebuildTimeline()
    {
        var maxEnd = Tracks.Count > 0 ? Tracks.Max(t => t.EndTime) : 0;
        // Adds a 220-pixel margin after the latest track end. For example, an end of 3000 ms gives
        // 3000 times PxPerMs plus 220, or 1100 if that is larger.
        TimelineWidth = Math.Max(1100, maxEnd * TrackRow.PxPerMs + 220);
        Ticks.Clear();
        // Places ticks every 500 ms through at least 500 ms past the last end. A maxEnd of 1200
        // gives ticks at 0, 500, 1000 and 1500, and an empty effect gives ticks at 0 and 500.
        for (int ms = 0; ms <= maxEnd + 500; ms += 500)
            Ticks.Add(new TickMark(ms * TrackRow.PxPerMs, $"{ms}"));
    }
}
