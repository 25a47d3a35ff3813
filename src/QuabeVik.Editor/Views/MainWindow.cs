/*
 * Code-behind for the editor window. It hands the view model a file-picker callback, runs a
 * step-by-step overlay guide, keeps the ruler, lane header and lanes scrolled together, and turns
 * pointer drags on timeline bars into start/end changes. Guide state is set by StartGuide, moved
 * by GuideNext/GuidePrev through ShowGuideStep and PositionGuide, and cleared by EndGuide. Drag
 * state is filled on press, read on each move and cleared on release, which then rebuilds the
 * timeline and opens a new undo session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuabeVik.Editor.ViewModels;

namespace QuabeVik.Editor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The view model that last received PickFileRequested, so setting the same instance again does
    /// not rewire it.
    /// </summary>
    private EditorViewModel? _wired;
    /// <summary>
    /// Null while no guide is running; GuideNext, GuidePrev and ShowGuideStep return early in that
    /// case.
    /// </summary>
    private List<GuideStep>? _guideSteps;
    private int _guideIndex;

    // Keep the timeline ruler horizontally aligned with the vest lanes below it.
    private bool _syncingScroll;

    // Timeline clip drag state (left-drag: move, edge-drag: resize).
    private TrackRow? _dragTrack;
    private DragMode _dragMode;
    private double _dragStartX;
    /// <summary>
    /// Moves are computed from these values captured at press time rather than from the current
    /// track times, so rounding never accumulates across move events.
    /// </summary>
    private int _dragOrigStart;
    private int _dragOrigEnd;
    private bool _dragPushedUndo; // one undo entry per drag session
    /// <summary>
    /// Width in pixels of each end zone of a bar. On a 100 px bar a press at 5 gives ResizeLeft, at
    /// 95 ResizeRight, and at 50 Move.
    /// </summary>
    private const double EdgeGrip = 8;

    // Shows the intro guide as soon as the window opens.
    public bool ForceGuide { get; set; }

    // Quit once the intro completes (or is skipped).
    public bool ExitAfterGuide { get; set; }

    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // The reference check skips re-wiring when the same view model is assigned again.
            if (DataContext is EditorViewModel vm && !ReferenceEquals(vm, _wired))
            {
                _wired = vm;
                vm.PickFileRequested = PickFileAsync;
            }
        };

        GuideSkipButton.Click += (_, _) => EndGuide();
        GuidePrevButton.Click += (_, _) => GuidePrev();
        GuideNextButton.Click += (_, _) => GuideNext();

        Opened += (_, _) =>
        {
            // The guide waits for Opened so that the target controls exist before they are
            // measured.
            if (ForceGuide) StartGuide();
        };
    }

    /// <summary>Closes the window.</summary>
    private void OnExit(object? sender, RoutedEventArgs e) => Close();

    private void StartGuide()
    {
        // Each target is a lambda, so the control is looked up only when its step is shown.
        _guideSteps = new List<GuideStep>
        {
            new("点击「载入」可以打开已有的效果文件继续编辑;旁边还有「保存」保存当前效果、「撤销」「重做」(快捷键 Ctrl+Z / Ctrl+Y)撤销或恢复上一步修改,以及「退出」按钮。", () => GuideOpenButton),
            new("点击背心正面或背面图上的方块,添加或选中该位置的震动作动点;方块变绿表示该位置已启用震动,正面、背面的点位可以分别独立设置。", () => GuideFrontCells),
            new("点击左右臂环上的方块,添加或选中该位置的电刺激作动点;两侧臂环各对应一个独立的电刺激作动点,用法和震动方块一致。", () => GuideLeftElecButton),
            new("选中一条震动或电刺激轨道后,可以在右侧编辑效果名称、开始/结束时间(ms)、强度模式(恒定 / 渐变 / 渐入渐出)以及起始、结束强度;电刺激轨道还能单独设置触发间隔,或勾选「单次」只触发一次。", () => GuideInspectorPanel),
            new("点击「+ 添加震动」「+ 添加电刺激」可以新增一条作动轨道;选中已有轨道后,右侧操作区的「复制」「删除」可以复制或移除该轨道,也可以直接在下方时间轴上左右拖动轨道条整体移动、拖动两端调整时长。", () => GuideAddShakeButton),
            new("编辑完成后点击「▶ Play」,可以在背心示意图上实时预览当前效果的播放效果,方便确认调整是否符合预期。", () => GuidePlayButton),
        };
        _guideIndex = 0;
        GuideOverlay.IsVisible = true;
        ShowGuideStep();
    }

    private void ShowGuideStep()
    {
        if (_guideSteps is null) return;
        var step = _guideSteps[_guideIndex];
        // Re-measure once so the just-expanded inspector has its real
        // bounds: a Dispatched pass can leave the highlight at the stale
        // collapsed position, only fixed on a reopen.
        UpdateLayout();
        var target = step.Target();
        // A step whose target resolves to null is skipped. On the last step GuideNext ends the
        // guide instead.
        if (target is null)
        {
            GuideNext();
            return;
        }
        GuideBubbleText.Text = step.Content;
        GuidePrevButton.IsEnabled = _guideIndex > 0;
        var last = _guideIndex == _guideSteps.Count - 1;
        GuideNextButton.Content = last ? "完成" : "下一步";
        // A second layout pass lets the bubble take its size from the new text before
        // PositionGuide reads GuideBubble.Bounds.
        UpdateLayout();
        PositionGuide(target);
    }

    private void PositionGuide(Control target)
    {
        // Project the target's bounds into the guide overlay's own coordinate
        // space without TransformToVisual: the Canvas is itself rotated 180°,
        // which makes direct visual-to-visual transforms return point-reflected
        // coordinates and push the highlight off-panel.
        var size = target.Bounds.Size;
        Span<Avalonia.Point> corners =
        [
            new(0, 0), new(size.Width, 0), new(0, size.Height), new(size.Width, size.Height),
        ];

        // The padded rectangle is the min/max box of the four translated corners, so it stays
        // correct however the coordinates are flipped.
        var x0 = double.MaxValue;
        var y0 = double.MaxValue;
        var x1 = double.MinValue;
        var y1 = double.MinValue;
        foreach (var corner in corners)
        {
            // If TranslatePoint cannot map a corner, (40,40) is used in its place.
            var p = target.TranslatePoint(corner, GuideCanvas) ?? new(40, 40);
            x0 = Math.Min(x0, p.X);
            y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X);
            y1 = Math.Max(y1, p.Y);
        }

        // Example: a target spanning x 100..200 and y 50..80 gives left 94, top 44, width 112 and
        // height 42.
        var pad = 6.0;
        var left = x0 - pad;
        var top = y0 - pad;
        var width = x1 - x0 + pad * 2;
        var height = y1 - y0 + pad * 2;
        // Falls back to the window size while the canvas has not been measured yet.
        var w = GuideCanvas.Bounds.Width > 0 ? GuideCanvas.Bounds.Width : Width;
        var h = GuideCanvas.Bounds.Height > 0 ? GuideCanvas.Bounds.Height : Height;

        // Dim everything except the target's rect (even-odd fill rule punch).
        GuideMask.Data = Avalonia.Media.Geometry.Parse(FormattableString.Invariant(
            $"F0 M0,0 L{w},0 L{w},{h} L0,{h} Z M{left},{top} L{left + width},{top} L{left + width},{top + height} L{left},{top + height} Z"));

        Canvas.SetLeft(GuideHighlight, left);
        Canvas.SetTop(GuideHighlight, top);
        GuideHighlight.Width = width;
        GuideHighlight.Height = height;

        // Preferred: just below the target. When that would push the bubble
        // off the bottom edge, flip it just above instead (can't centre — the
        // target usually spans most of the height).
        var bubbleH = GuideBubble.Bounds.Height > 0 ? GuideBubble.Bounds.Height : 140;
        // Keeps an 8 px margin on both sides. The Math.Max stops the upper bound dropping below 8
        // when the bubble is wider than the canvas.
        var bx = Math.Clamp(left, 8, Math.Max(8, w - GuideBubble.Width - 8));
        var by = top + height + 16;
        // Example: with h 600, a bubble 140 high and a target bottom at 500, by is 516. Since 656
        // > 600, the bubble moves above to top minus 156, but never higher than 8.
        if (by + bubbleH > h)
        {
            by = Math.Max(8, top - 16 - bubbleH);
        }
        Canvas.SetLeft(GuideBubble, bx);
        Canvas.SetTop(GuideBubble, by);
    }

    private void GuideNext()
    {
        if (_guideSteps is null) return;
        if (_guideIndex >= _guideSteps.Count - 1) { EndGuide(); return; }
        _guideIndex++;
        ShowGuideStep();
    }

    private void GuidePrev()
    {
        if (_guideSteps is null || _guideIndex == 0) return;
        _guideIndex--;
        ShowGuideStep();
    }

    private void EndGuide()
    {
        GuideOverlay.IsVisible = false;
        _guideSteps = null;
        // Quit as soon as the intro is done (or skipped) when requested.
        if (ExitAfterGuide) Environment.Exit(0);
    }

    private void OnLanesScroll(object? sender, ScrollChangedEventArgs e)
    {
        // Setting an Offset raises ScrollChanged on the other viewer. The flag stops that handler
        // from writing back in a loop.
        if (_syncingScroll) return;
        _syncingScroll = true;
        // The ruler follows only horizontal scrolling, and the lane header follows only vertical
        // scrolling.
        RulerScroll.Offset = new Avalonia.Vector(LanesScroll.Offset.X, 0);
        HeaderScroll.Offset = new Avalonia.Vector(0, LanesScroll.Offset.Y);
        _syncingScroll = false;
    }

    private void OnHeaderScroll(object? sender, ScrollChangedEventArgs e)
    {
        if (_syncingScroll) return;
        _syncingScroll = true;
        // The header drives only the vertical axis. The lanes keep their own horizontal offset.
        LanesScroll.Offset = new Avalonia.Vector(LanesScroll.Offset.X, HeaderScroll.Offset.Y);
        _syncingScroll = false;
    }

    private void OnBarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: TrackRow track } bar) return;
        // Only a left-button press starts a drag. Other buttons leave the event unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        if (DataContext is EditorViewModel vm) vm.SelectedTrack = track;

        var local = e.GetPosition(bar).X;
        var width = bar.Bounds.Width;
        _dragMode = local <= EdgeGrip ? DragMode.ResizeLeft
                  : local >= width - EdgeGrip ? DragMode.ResizeRight
                  : DragMode.Move;
        _dragTrack = track;
        // The stage is scaled by its Viewbox: positions are taken in the lanes' own coordinates.
        _dragStartX = e.GetPosition(LanesScroll).X;
        _dragOrigStart = track.StartTime;
        _dragOrigEnd = track.EndTime;
        _dragPushedUndo = false;
        // Capturing the pointer keeps move and release events on this bar even after the cursor
        // leaves it.
        e.Pointer.Capture(bar);
        e.Handled = true;
    }

    private void OnBarMoved(object? sender, PointerEventArgs e)
    {
        if (_dragTrack is null) return;
        // The undo entry is pushed on the first move, not on press, so a plain click that selects
        // a track pushes nothing.
        if (!_dragPushedUndo)
        {
            (DataContext as EditorViewModel)?.PushUndo();
            _dragPushedUndo = true;
        }
        var dx = e.GetPosition(LanesScroll).X - _dragStartX;
        // The pixel offset since the press is divided by TrackRow.PxPerMs and rounded to whole
        // milliseconds. A negative drag gives a negative delta.
        var delta = (int)Math.Round(dx / TrackRow.PxPerMs);
        switch (_dragMode)
        {
            case DragMode.Move:
                // Move passes only the new start, while each resize case shifts just one end from
                // its original value through the raw setters.
                _dragTrack.SetStart(_dragOrigStart + delta);
                break;
            case DragMode.ResizeLeft:
                _dragTrack.SetStartRaw(_dragOrigStart + delta);
                break;
            case DragMode.ResizeRight:
                _dragTrack.SetEndRaw(_dragOrigEnd + delta);
                break;
        }
    }

    private void OnBarReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragTrack is null) return;
        _dragTrack = null;
        e.Pointer.Capture(null);
        // After a drag the timeline is rebuilt once, and MarkNewUndoSession separates the next
        // edit from this drag's undo entry.
        if (DataContext is EditorViewModel vm)
        {
            vm.RebuildTimeline();
            vm.MarkNewUndoSession();
        }
    }

    private enum DragMode
    {
        Move,
        ResizeLeft,
        ResizeRight,
    }

    /// <summary>
    /// Returns the chosen local path, or null when the dialog is cancelled or the item has no local
    /// path. With save true it shows a save dialog, and otherwise a single-file open dialog; both
    /// are filtered to *.eff.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> PickFileAsync(bool save)
    {
        var eff = new FilePickerFileType("QuabeVik 效果 (*.eff)") { Patterns = ["*.eff"] };
        if (save)
        {
            var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "保存效果",
                DefaultExtension = "eff",
                SuggestedFileName = "effect.eff",
                FileTypeChoices = [eff],
            });
            return f?.TryGetLocalPath();
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "打开效果",
            AllowMultiple = false,
            FileTypeFilter = [eff],
        });
        // A cancelled open dialog gives an empty list, so FirstOrDefault yields null.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }
}
