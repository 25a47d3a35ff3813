/*
 * Shows the vest preview: effect JSON from the feedback client is queued onto the UI thread and
 * fed to the view model, whose lifetime follows the window's open and close events.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using QuabeVik.App.Services;
using QuabeVik.App.ViewModels;

namespace QuabeVik.App.Views;

/// <summary>体感反馈预览窗口：透明、无边框、置顶。</summary>
public partial class FeedbackWindow : Window
{
    private readonly VestPreviewViewModel _vm = new();
    private readonly FeedbackClient _feedback = new();

    public FeedbackWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        // Post queues each Feed on the UI thread rather than running it inside the event handler.
        _feedback.EffectReceived += json => Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm.Feed(json));
        Opened += async (_, _) =>
        {
            _vm.Start();
            // Any startup exception is swallowed, leaving the already started view model running.
            try { await _feedback.StartAsync(); } catch { }
        };
        Closed += (_, _) => { _feedback.Stop(); _vm.Stop(); };
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnDragStart(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetCurrentPoint(this);
        if (p.Properties.IsLeftButtonPressed)
        {
            if (e.ClickCount == 2) Close();   // 双击 = 关闭预览
            else BeginMoveDrag(e);
        }
    }
}
