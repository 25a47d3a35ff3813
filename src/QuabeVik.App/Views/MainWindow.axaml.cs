/*
 * Code-behind for the main window with three jobs: it connects view-model requests to dialogs and
 * a folder picker, it runs a custom title bar with drag, double-click maximize and edge resizing,
 * and it drives a step-by-step guide overlay. Callbacks are wired once per view-model instance
 * when DataContext changes. The guide keeps a step list, a current index and a flag for whether
 * the user started it. ShowGuideStep runs a step's preparation, looks up its target control, then
 * places a masked cutout and a text bubble around that target. EndGuide marks the guide as seen
 * and, only for a user-started guide, continues into the editor guide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using QuabeVik.App.I18n;
using QuabeVik.App.ViewModels;

namespace QuabeVik.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Remembers the view model that already has its callbacks attached, so a repeated DataContext
    /// change to the same instance does not add the handlers twice.
    /// </summary>
    private MainViewModel? _wiredViewModel;
    /// <summary>
    /// Non-null only while the feedback window is open; its Closed handler clears the field so the
    /// next toggle creates a fresh window.
    /// </summary>
    private FeedbackWindow? _feedbackWindow;

    private List<GuideStep>? _guideSteps;
    private int _guideIndex;
    /// <summary>
    /// True when the guide came from GuideRequested rather than the first-open check; EndGuide
    /// reads it to decide whether to start the editor guide.
    /// </summary>
    private bool _guideManualTrigger;

    public MainWindow()
    {
        InitializeComponent(true);

        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm && !ReferenceEquals(vm, _wiredViewModel))
            {
                _wiredViewModel = vm;
                // Assigned rather than added with +=, so this callback replaces any picker
                // delegate already set on the view model.
                vm.PickFolderRequested = PickFolderAsync;
                vm.DiscoverRequested += async () =>
                {
                    var dialog = new DiscoverBleDialog { DataContext = new DiscoverBleViewModel(vm.Client) };
                    await dialog.ShowDialog(this);
                };
                vm.InstallRequested += async card =>
                {
                    var dialog = new InstallDialog { DataContext = new InstallDialogViewModel(vm, card) };
                    await dialog.ShowDialog(this);
                };
                vm.MessageRequested += async (title, message) =>
                {
                    var dialog = new MessageDialog(title, message);
                    await dialog.ShowDialog(this);
                };
                vm.FeedbackToggleRequested += () =>
                {
                    // A second toggle closes the open window, and the Closed handler then resets
                    // the field to null.
                    if (_feedbackWindow != null)
                    {
                        _feedbackWindow.Close();
                    }
                    else
                    {
                        _feedbackWindow = new FeedbackWindow();
                        _feedbackWindow.Closed += (_, _) => _feedbackWindow = null;
                        _feedbackWindow.Show();
                    }
                };
                vm.GuideRequested += () => StartGuide(manual: true);
                vm.WearingNoticeRequested += async () =>
                {
                    var win = new WearingNoticeWindow();
                    await win.ShowDialog(this);
                };
            }
        };

        GuideSkipButton.Click += (_, _) => EndGuide();
        GuidePrevButton.Click += (_, _) => GuidePrev();
        GuideNextButton.Click += (_, _) => GuideNext();

        Opened += (_, _) =>
        {
            // The guide starts automatically on open only when DataContext is already a
            // MainViewModel and GuideSeen is false.
            if (DataContext is MainViewModel vm && !vm.GuideSeen) StartGuide();
        };
    }

    private async Task<string?> PickFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localizer.Instance["pick_gamepath_title"],
            AllowMultiple = false
        });
        // Returns null if the user cancels, because the list is empty, or if the chosen folder has
        // no local file-system path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A left double-click toggles maximize instead of starting a window drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
        }
        else
        {
            BeginMoveDrag(e);
        }
    }

    private void BeginResize(WindowEdge edge, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Resizing is ignored while maximized, so the window has to be restored first.
        if (WindowState == WindowState.Maximized)
        {
            return;
        }

        BeginResizeDrag(edge, e);
    }

    private void OnResizeWest(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.West, e);
    private void OnResizeEast(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.East, e);
    private void OnResizeNorth(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.North, e);
    private void OnResizeSouth(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.South, e);
    private void OnResizeNorthWest(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.NorthWest, e);
    private void OnResizeNorthEast(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.NorthEast, e);
    private void OnResizeSouthWest(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.SouthWest, e);
    private void OnResizeSouthEast(object? sender, PointerPressedEventArgs e) => BeginResize(WindowEdge.SouthEast, e);

    private void OnMinimizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximizeClick(object? sender, RoutedEventArgs e) => ToggleMaximize();
    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter runs the search only when the command reports it can execute.
        if (DataContext is MainViewModel vm && vm.SearchGamesCommand.CanExecute(null))
        {
            vm.SearchGamesCommand.Execute(null);
        }
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        // The icon key is chosen from the new state; if the resource lookup fails, icon is null
        // and the text is cleared.
        var iconKey = WindowState == WindowState.Maximized ? "icon.win" : "icon.max";
        Application.Current!.Resources.TryGetResource(iconKey, null, out var icon);
        MaximizeIcon.Text = icon as string;
    }

    private void StartGuide(bool manual = false)
    {
        if (DataContext is not MainViewModel vm) return;
        _guideManualTrigger = manual;
        // Targets are lambdas so they are resolved only after each step's Prepare action has
        // navigated and layout has run. The last step's target is null unless a detail page is
        // showing.
        _guideSteps =
        [
            new GuideStep("guide_device_view", () => GuideDeviceButton, _ => vm.NavGamesCommand.Execute(null)),
            new GuideStep("guide_device_operate", () => GuideOperateButton, _ => vm.NavDeviceCommand.Execute(null)),
            new GuideStep("guide_settings_nav", () => GuideSettingsNav, null),
            new GuideStep("guide_settings_electrical", () => GuideElecSlider, _ => vm.NavSettingsCommand.Execute(null)),
            new GuideStep("guide_search", () => GuideSearchBox, _ => vm.NavGamesCommand.Execute(null)),
            new GuideStep("guide_launch_modes", () => vm.IsDetailPage ? GuideLaunchModeOption : null,
                _ => PrepareLaunchOptionsGuide(vm))
        ];
        _guideIndex = 0;
        GuideOverlay.IsVisible = true;
        ShowGuideStep();
    }

    private void ShowGuideStep()
    {
        if (_guideSteps == null) return;
        var step = _guideSteps[_guideIndex];
        step.Prepare?.Invoke(null);
        // Forces layout after Prepare so controls revealed by navigation have bounds before Target
        // and TranslatePoint read them.
        UpdateLayout();
        var target = step.Target();
        if (target == null)
        {
            // A step without a target is skipped forward, which ends the guide if it was the last
            // step; going back onto such a step also moves forward again.
            GuideNext();
            return;
        }
        GuideBubbleText.Text = Localizer.Instance[step.ContentKey];
        GuidePrevButton.IsEnabled = _guideIndex > 0;
        var isLast = _guideIndex == _guideSteps.Count - 1;
        GuideNextButton.Content = Localizer.Instance[isLast ? "guide_done" : "guide_next"];
        // A second layout pass lets the bubble measure its new text before PositionGuide reads its
        // height.
        UpdateLayout();
        PositionGuide(target);
    }

    private static void PrepareLaunchOptionsGuide(MainViewModel vm)
    {
        // Does nothing if a game's detail page is already open. Otherwise it opens the selected
        // game, then the first installed one, then the first uninstalled one. If all are missing,
        // the launch-modes step gets no target and is skipped.
        if (vm.IsDetailPage && vm.SelectedGame != null) return;
        var card = vm.SelectedGame ?? vm.InstalledGames.FirstOrDefault() ?? vm.UninstalledGames.FirstOrDefault();
        if (card != null) vm.OpenAppCommand.Execute(card);
    }

    private void PositionGuide(Control target)
    {
        // Falls back to (40,40) when the target cannot be mapped into the canvas's coordinates.
        var pos = target.TranslatePoint(new Point(0, 0), GuideCanvas) ?? new Point(40, 40);
        var targetSize = target.Bounds.Size;
        const double pad = 6;
        var hx = pos.X - pad;
        var hy = pos.Y - pad;
        var hw = targetSize.Width + pad * 2;
        var hh = targetSize.Height + pad * 2;
        // Before the canvas has been measured, the window's own size stands in for its extent.
        var canvasW = GuideCanvas.Bounds.Width > 0 ? GuideCanvas.Bounds.Width : Width;
        var canvasH = GuideCanvas.Bounds.Height > 0 ? GuideCanvas.Bounds.Height : Height;

        // Even-odd path: full-canvas rect with a hole cut around the target
        GuideMask.Data = Geometry.Parse(FormattableString.Invariant(
            $"F0 M0,0 L{canvasW},0 L{canvasW},{canvasH} L0,{canvasH} Z M{hx},{hy} L{hx + hw},{hy} L{hx + hw},{hy + hh} L{hx},{hy + hh} Z"));

        // The highlight border covers the same padded rectangle as the hole cut in the mask.
        Canvas.SetLeft(GuideHighlight, hx);
        Canvas.SetTop(GuideHighlight, hy);
        GuideHighlight.Width = hw;
        GuideHighlight.Height = hh;

        // Uses an assumed height of 140 until the bubble has been measured.
        var bubbleH = GuideBubble.Bounds.Height > 0 ? GuideBubble.Bounds.Height : 140;
        // Left-aligns the bubble with the hole, kept 8 from each edge. With canvasW 1000 and
        // bubble width 320, the upper bound is 672, so hx 900 gives 672 and hx 2 gives 8. The
        // outer Math.Max stops the upper bound from dropping below 8 when the bubble is wider than
        // the canvas.
        var bx = Math.Clamp(hx, 8, Math.Max(8, canvasW - GuideBubble.Width - 8));
        var by = hy + hh + 16;
        // Moves the bubble above the hole when it would overflow below. With canvasH 600, hy 500,
        // hh 40 and bubbleH 140, by starts at 556; 696 exceeds 600, so by becomes 344.
        if (by + bubbleH > canvasH)
        {
            by = Math.Max(8, hy - 16 - bubbleH);
        }
        Canvas.SetLeft(GuideBubble, bx);
        Canvas.SetTop(GuideBubble, by);
    }

    private void GuideNext()
    {
        if (_guideSteps == null) return;
        // Next on the last step finishes the guide instead of advancing.
        if (_guideIndex >= _guideSteps.Count - 1) EndGuide();
        else
        {
            _guideIndex++;
            ShowGuideStep();
        }
    }

    private void GuidePrev()
    {
        // Prev on the first step is a no-op.
        if (_guideSteps == null || _guideIndex == 0) return;
        _guideIndex--;
        ShowGuideStep();
    }

    private void EndGuide()
    {
        // Reached both from Skip and from finishing, so GuideSeen is set either way.
        GuideOverlay.IsVisible = false;
        _guideSteps = null;
        if (DataContext is MainViewModel vm)
        {
            vm.GuideSeen = true;
            if (_guideManualTrigger)
            {
                // The flag is cleared before the editor guide launches, so only one editor guide
                // follows each manual run.
                _guideManualTrigger = false;
                vm.LaunchEditorGuide();
            }
        }
    }
}
