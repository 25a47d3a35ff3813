/*
 * Runs the game install dialog in two phases. An optional guide phase shows blocks fetched for the
 * card's server, and an install phase shows progress text until the owner's install routine
 * finishes. The constructor picks the starting phase from the card's ShowGuideButton flag, and
 * StartInstall moves from the guide to the install. After a successful install it checks the game
 * path for a launch option the user must add, exposing a title and command that a copy button
 * sends through CopyRequested. The host closes the dialog on CloseRequested, which Close raises
 * only once the install is done.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuabeVik.App.Services;

namespace QuabeVik.App.ViewModels;

/// <summary>
/// 安装对话框 ViewModel — 有安装指引的游戏先显示指引（图文 + 浏览器打开），
/// 没有指引的游戏直接进入安装进度。
/// </summary>
public partial class InstallDialogViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private readonly GameCardItem _card;
    public string GameName { get; }

    [ObservableProperty] private bool _isGuidePhase;
    [ObservableProperty] private bool _isGuideLoading;
    [ObservableProperty] private bool _isInstallPhase;
    [ObservableProperty] private string _statusText = I18n.Localizer.Instance["install_preparing"];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsError))] private bool _isDone;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsError))] private bool _succeeded;

    /// <summary>失败判定 — 用于进度条的红色主题。</summary>
    public bool IsError => IsDone && !Succeeded;

    /// <summary>
    /// 安装成功且检测到 start_protocol 启动项待加 → 非空。
    /// 给对话框底部的「复制启动项」按钮显隐用。
    /// </summary>
    [ObservableProperty] private string? _launchOptionTitle;
    /// <summary>
    /// Setting the command also refreshes HasLaunchOptionHint, which drives the copy button's
    /// visibility.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLaunchOptionHint))] private string? _launchOptionCommand;
    public bool HasLaunchOptionHint => !string.IsNullOrEmpty(LaunchOptionCommand);

    public event Action<string>? CopyRequested;

    [RelayCommand]
    private void CopyLaunchOption()
    {
        if (LaunchOptionCommand != null)
            CopyRequested?.Invoke(LaunchOptionCommand);
    }

    public event Action? CloseRequested;

    /// <summary>指引块集合 — InstallDialog.axaml 的 ItemsControl 数据源。</summary>
    public ObservableCollection<GuideItemVm> GuideItems { get; } = new();

    public InstallDialogViewModel(MainViewModel owner, GameCardItem card)
    {
        _owner = owner;
        _card = card;
        GameName = card.Name;

        // Cards with a guide wait for the user to start the install, while the rest begin
        // installing straight from the constructor.
        if (card.ShowGuideButton)
        {
            IsGuidePhase = true;
            _ = LoadGuideAsync();
        }
        else
        {
            StartInstall();
        }
    }

    private async Task LoadGuideAsync()
    {
        IsGuideLoading = true;
        try
        {
            var server = _card.Server;
            // The URL is kept in a field so OpenInBrowser can open the same page. A null result
            // means no guide was found, and it leaves the browser command doing nothing.
            _guideUrl = await _owner.GameApi.ResolveGuideUrlAsync(server);
            if (_guideUrl == null)
            {
                GuideItems.Add(new GuideItemVm("text", I18n.Localizer.Instance["install_guide_notfound"]));
                return;
            }
            var blocks = await _owner.GameApi.FetchGuideBlocksAsync(_guideUrl);
            foreach (var b in blocks)
            {
                var vm = new GuideItemVm(b.Kind, b.Content, b.Level);
                if (b.Kind == "image")
                {
                    // 图片异步渲染 — 先入队后异步灌入，避免主线程等下载
                    vm.ImageLoading = true;
                    GuideItems.Add(vm);
                    // This is not awaited, so text blocks appear at once and each image fills in
                    // when its own download ends.
                    _ = LoadImageAsync(vm, b.Content);
                }
                else
                {
                    GuideItems.Add(vm);
                }
            }
            // A guide that resolves but yields no blocks still shows a placeholder line instead of
            // an empty list.
            if (GuideItems.Count == 0)
                GuideItems.Add(new GuideItemVm("text", I18n.Localizer.Instance["install_guide_empty"]));
        }
        catch (Exception e)
        {
            // A failure in either the URL lookup or the block fetch is shown inline as a text
            // block carrying the exception message. Any blocks added before the failure stay in
            // the list.
            GuideItems.Add(new GuideItemVm("text", string.Format(I18n.Localizer.Instance["install_guide_loadfail"], e.Message)));
        }
        finally { IsGuideLoading = false; }
    }

    /// <summary>异步下载指引图片并 decode 成 Bitmap。</summary>
    private async Task LoadImageAsync(GuideItemVm item, string url)
    {
        try
        {
            // 下载图片字节流并 decode 成 Avalonia Bitmap
            byte[] data = await _owner.GameApi.GetImageAsync(url);
            using var ms = new MemoryStream(data);
            var bmp = new Bitmap(ms);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                item.Image = bmp;
                item.ImageLoading = false;
            });
        }
        catch
        {
            // If the download or decode fails, the spinner stops and Image stays null.
            await Dispatcher.UIThread.InvokeAsync(() => item.ImageLoading = false);
        }
    }

    [RelayCommand]
    private void StartInstall()
    {
        IsGuidePhase = false;
        IsInstallPhase = true;
        _ = RunInstallAsync();
    }

    private async Task RunInstallAsync()
    {
        // Progress<T> posts each report to the synchronization context captured when it is created
        // here. As a result, status text from the install is applied on that context rather than
        // on the reporting thread.
        var progress = new Progress<string>(text => StatusText = text);
        Succeeded = await _owner.InstallCoreAsync(_card, progress);
        if (Succeeded)
        {
            // 检测游戏是否需要手动添加启动项
            var gamePath = _card.GamePath;
            // Detection runs on the thread pool. A null result leaves both launch option
            // properties null, which keeps the copy button hidden.
            var hint = await Task.Run(() => MainViewModel.DetectLaunchOptionHint(gamePath));
            if (hint is { } h)
            {
                LaunchOptionTitle = string.Format(I18n.Localizer.Instance["install_launchopt_title"], h.Framework);
                LaunchOptionCommand = h.SteamCommand;
            }
        }
        // This is set last, after Succeeded and any hint, so IsError and the Close command see the
        // final result.
        IsDone = true;
    }

    private string? _guideUrl;

    /// <summary>指引阶段 — 在默认浏览器打开原网页（完整渲染）。</summary>
    [RelayCommand]
    private void OpenInBrowser()
    {
        if (_guideUrl != null) _owner.OpenUrlCommand.Execute(_guideUrl);
    }

    /// <summary>指引阶段 — 取消关闭对话框。</summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();

    /// <summary>进度阶段 — 成功/失败后关闭对话框。</summary>
    [RelayCommand]
    private void Close()
    {
        // Requests made while the install is still running are ignored.
        if (IsDone) CloseRequested?.Invoke();
    }
}

/// <summary>
/// 指引项 ViewModel — InstallDialog.axaml 的 ItemsControl 数据源。
/// Image 异步加载完成后通知 UI 刷新。
/// </summary>
public partial class GuideItemVm : ObservableObject
{
    public string Kind { get; }
    public string Content { get; }
    public int Level { get; }

    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private bool _imageLoading;

    public bool IsHeading => Kind == "heading";
    public bool IsText => Kind == "text";
    public bool IsImage => Kind == "image";
    public bool IsList => Kind == "list";
    /// <summary>标题字号 — 按 level 递减：1→大，2→中，其他→小。</summary>
    public double HeadingSize => Level <= 1 ? 19 : Level == 2 ? 16 : 14;

    public GuideItemVm(string kind, string content, int level = 0)
    {
        Kind = kind;
        Content = content;
        Level = level;
    }
}
