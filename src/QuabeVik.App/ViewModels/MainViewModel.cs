/*
 * Drives the player app's window: it holds the current page, the game cards and their effects, the
 * vest status and the settings, and turns commands into text calls to the daemon through
 * DaemonClient. Startup reads app.json for window and tray values and starts a two-second status
 * poll. It then, in order, loads the daemon's electrical and workspace values, the game list from
 * GameApiService together with the daemon library, and a first status. Every action that can
 * change installed content ends in RefreshLibraryAsync, which reads get_library again and splits
 * the cards into InstalledGames and UninstalledGames. Pickers, dialogs and installs that the view
 * owns are requested through events and PickFolderRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using QuabeVik.App.I18n;
using QuabeVik.App.Services;

namespace QuabeVik.App.ViewModels;

public enum AppPage { Games, Detail, Device, Settings }

/// <summary>
/// The player app's main view model: the pages, the games and their effects, the vest and the settings.
/// Settings persist in the same app.json that Localizer writes, keeping its other keys.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Install calls download packs, so each may run up to ten minutes, against the 15 seconds of
    /// an ordinary call.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The limit for every ordinary daemon call here; internal, so the rest of the assembly can
    /// read it too.
    /// </summary>
    internal static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);
    private static Localizer L => Localizer.Instance;

    /// <summary>
    /// Every card, unfiltered; InstalledGames and UninstalledGames hold filtered subsets and are
    /// rebuilt from this list.
    /// </summary>
    private List<GameCardItem> _allGames = new();
    /// <summary>
    /// True only while LoadDaemonSettingsAsync assigns the daemon's values, so OnElectricalChanged
    /// does not send them straight back.
    /// </summary>
    private bool _loadingSettings;

    public DaemonClient Client { get; } = new();
    public GameApiService GameApi { get; } = new();

    public event Action? DiscoverRequested;
    public event Action<GameCardItem>? InstallRequested;
    public event Action<string, string>? MessageRequested;
    public event Action? FeedbackToggleRequested;
    public event Action? GuideRequested;
    public event Action? WearingNoticeRequested;

    /// <summary>The folder picker, set by the window.</summary>
    public Func<Task<string?>>? PickFolderRequested { get; set; }

    /// <summary>Completes once settings, games and the first vest status are loaded.</summary>
    public Task Initialization { get; }

    public MainViewModel()
    {
        // Missing keys or an unreadable file fall back to 1000×700, close-to-tray on and guide
        // unseen. The backing fields are set directly so the change hooks do not write the same
        // values back to app.json.
        var settings = ReadSettings();
        WindowWidth = settings.Value<double?>("window_width") ?? 1000;
        WindowHeight = settings.Value<double?>("window_height") ?? 700;
        _closeToTray = settings.Value<bool?>("close_to_tray") ?? true;
        _guideSeen = settings.Value<bool?>("guide_seen") ?? false;
        // Polls the vest status every two seconds on the UI thread, independent of Initialization.
        new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, async (_, _) => await RefreshStatusAsync()).Start();
        // Started without awaiting: the constructor returns at once and callers await
        // Initialization instead.
        Initialization = InitializeAsync();
    }

    /// <summary>
    /// Settings come first because LoadDaemonSettingsAsync retries while the daemon starts, and the
    /// get_library call inside LoadGamesAsync does not retry.
    /// </summary>
    private async Task InitializeAsync()
    {
        await LoadDaemonSettingsAsync();
        await LoadGamesAsync();
        await RefreshStatusAsync();
    }

    // ---------------- pages ----------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGamesPage), nameof(IsDetailPage), nameof(IsDevicePage), nameof(IsSettingsPage))]
    private AppPage _page = AppPage.Games;

    public bool IsGamesPage => Page == AppPage.Games;
    public bool IsDetailPage => Page == AppPage.Detail;
    public bool IsDevicePage => Page == AppPage.Device;
    public bool IsSettingsPage => Page == AppPage.Settings;

    [RelayCommand] private void NavGames() => Page = AppPage.Games;
    [RelayCommand] private void NavDevice() => Page = AppPage.Device;
    [RelayCommand] private void NavSettings() => Page = AppPage.Settings;

    // ---------------- games ----------------

    public ObservableCollection<GameCardItem> InstalledGames { get; } = new();
    public ObservableCollection<GameCardItem> UninstalledGames { get; } = new();
    public ObservableCollection<EffectItem> Effects { get; } = new();

    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>The player API could not be reached: the games come from the cached list.</summary>
    [ObservableProperty] private bool _usingCachedGames;
    [ObservableProperty] private GameCardItem? _selectedGame;

    public async Task LoadGamesAsync()
    {
        (var games, UsingCachedGames) = await GameApi.GetGamesAsync();
        // Read once and shared by all the new cards, so the file is opened once per reload rather
        // than once per game.
        var settings = ReadSettings();
        _allGames = games.Select(g => NewCard(g, settings)).ToList();
        await RefreshLibraryAsync();
        // Covers load in the background after the lists are filled; each finishes on its own and
        // its failures are swallowed in LoadCoverAsync.
        foreach (var card in _allGames) _ = LoadCoverAsync(card);
    }

    /// <summary>
    /// Path and launch mode come from per-game maps in app.json keyed by the app id as text, e.g.
    /// game_paths {"42":"/games/x"}; a missing entry gives a null path and mode 0.
    /// </summary>
    private GameCardItem NewCard(GameInfo game, JObject settings)
    {
        var appId = game.AppId.ToString();
        var card = new GameCardItem(appId, game.Name, game)
        {
            GamePath = settings["game_paths"]?.Value<string>(appId),
            LaunchModeIndex = settings["launch_modes"]?.Value<int?>(appId) ?? 0,
        };
        // Both launch-mode events store the same LaunchModeIndex, so whichever option changed, the
        // saved value is the card's current index.
        card.WineLaunchChanged += (c, _) => SaveGameSetting("launch_modes", c.AppId, c.LaunchModeIndex);
        card.ProtonCompanionChanged += (c, _) => SaveGameSetting("launch_modes", c.AppId, c.LaunchModeIndex);
        return card;
    }

    private async Task LoadCoverAsync(GameCardItem card)
    {
        try
        {
            // Server! asserts a server entry; a card without one throws inside the try and keeps
            // no cover.
            var bytes = await GameApi.GetCoverAsync(card.Server!.AppId, card.Server.ImageUrl);
            // Bitmap decodes the bytes here; bytes that are not an image throw and are swallowed
            // the same way.
            if (bytes != null) card.Cover = new Bitmap(new MemoryStream(bytes));
        }
        catch { /* no cover: the card keeps its placeholder */ }
    }

    /// <summary>get_library → each card's installed effects and mod version; the cards then move lists.</summary>
    private async Task RefreshLibraryAsync()
    {
        // A daemon failure yields an empty library, which marks every card as having no effects
        // and mod version -1.
        var library = await GetLibraryAsync();
        foreach (var card in _allGames)
        {
            var app = library.GetValueOrDefault(card.AppId);
            // Only a non-empty effects array counts as installed; a missing key or an empty array
            // counts as none.
            card.EffectsInstalled = app?["effects"] is JArray { Count: > 0 };
            card.LocalModVersion = app?.Value<int?>("mod_version") ?? -1;
            card.RefreshStates();
        }
        // Rebuilds both lists from the cards just updated.
        FilterGames();
        // Reuses the same library answer for the detail page, so its effect list matches the cards
        // without a second call.
        if (SelectedGame != null) FillEffects(SelectedGame, library);
    }

    private async Task<Dictionary<string, JObject>> GetLibraryAsync()
    {
        try
        {
            var result = await Client.CallAsync("get_library", "", CallTimeout);
            // A null answer or a missing apps key gives an empty dictionary, and apps without
            // app_id are keyed by "". Two entries with the same key make ToDictionary throw, which
            // the catch below turns into an empty library.
            return (JObject.Parse(result ?? "{}")["apps"] as JArray ?? new JArray()).OfType<JObject>()
                .ToDictionary(a => a.Value<string>("app_id") ?? "", a => a);
        }
        catch
        {
            return new Dictionary<string, JObject>();
        }
    }

    private void FilterGames()
    {
        var text = SearchText.Trim();
        // Trimmed, case-insensitive substring match on the name: "  game " shows "Big Game"; empty
        // or blank text shows every card.
        var shown = _allGames.Where(g => text.Length == 0 || g.Name.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        Fill(InstalledGames, shown.Where(g => g.IsInstalledBucket));
        Fill(UninstalledGames, shown.Where(g => !g.IsInstalledBucket));
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Cleared and refilled rather than diffed, so bound lists redraw fully on each filter.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    [RelayCommand] private void SearchGames() => FilterGames();

    [RelayCommand]
    private async Task OpenApp(GameCardItem card)
    {
        // The page switches before the library call, so the detail page shows at once with the
        // previous Effects until the answer arrives.
        SelectedGame = card;
        Page = AppPage.Detail;
        FillEffects(card, await GetLibraryAsync());
    }

    private void FillEffects(GameCardItem card, Dictionary<string, JObject> library)
    {
        // A game missing from the library, or with no effects array, empties the list; a missing
        // customized flag reads as false.
        var effects = library.GetValueOrDefault(card.AppId)?["effects"] as JArray ?? new JArray();
        Fill(Effects, effects.OfType<JObject>().Select(e => new EffectItem(card.AppId,
            e.Value<string>("uuid") ?? "", e.Value<string>("name") ?? "", e.Value<bool>("customized"))));
    }

    [RelayCommand]
    private async Task PickGamePath()
    {
        // Does nothing until the window has set the picker, and nothing when the picker is
        // cancelled.
        if (SelectedGame == null || PickFolderRequested == null) return;
        var path = await PickFolderRequested();
        if (string.IsNullOrEmpty(path)) return;
        SelectedGame.GamePath = path;
        SaveGameSetting("game_paths", SelectedGame.AppId, path);
    }

    [RelayCommand]
    private void InstallGame(GameCardItem? card)
    {
        // A list button passes its card; without one, the detail page's selected game is used. The
        // window carries out the install through InstallRequested.
        if ((card ?? SelectedGame) is { } target) InstallRequested?.Invoke(target);
    }

    [RelayCommand]
    private async Task UninstallGame(GameCardItem? card)
    {
        if ((card ?? SelectedGame) is not { } target) return;
        // A missing path is sent as an empty string, not left out.
        var body = new JObject { ["app_id"] = target.AppId, ["game_path"] = target.GamePath ?? "" };
        // Only a successful call refreshes; a failure was already shown by CallAsync.
        if (await CallAsync("uninstall_app", body.ToString()) != null) await RefreshLibraryAsync();
    }

    [RelayCommand]
    private async Task ShowGuide()
    {
        if (SelectedGame?.Server is not { } server) return;
        var url = await GameApi.ResolveGuideUrlAsync(server);
        if (url == null) Report(L["install_guide_notfound"]);
        else OpenUrl(url);
    }

    /// <summary>Downloads and installs the game's effect pack and mod pack through the daemon.</summary>
    public async Task<bool> InstallCoreAsync(GameCardItem card, IProgress<string> progress)
    {
        if (card.Server is not { } server) return false;
        // Only the mod step sends game_path, so only a game with a mod needs a valid path before
        // anything starts.
        if (!string.IsNullOrEmpty(server.ModUrl) && !card.HasValidPath)
        {
            progress.Report(L["install_need_gamepath"]);
            return false;
        }
        card.IsBusy = true;
        try
        {
            // Effect pack before mod: if the effect install succeeds and the mod fails, the effect
            // stays installed, the method returns false and the library is not read again.
            if (!string.IsNullOrEmpty(server.EffUrl))
            {
                progress.Report(L["install_eff"]);
                var body = new JObject { ["app_id"] = card.AppId, ["url"] = server.EffUrl, ["md5"] = server.EffMd5 };
                if (!Succeeded(await Client.CallAsync("install_eff_from_url", body.ToString(), InstallTimeout), progress)) return false;
            }
            if (!string.IsNullOrEmpty(server.ModUrl))
            {
                progress.Report(L["install_mod"]);
                var body = new JObject { ["app_id"] = card.AppId, ["url"] = server.ModUrl, ["md5"] = server.ModMd5, ["game_path"] = card.GamePath };
                if (!Succeeded(await Client.CallAsync("install_mod_from_url", body.ToString(), InstallTimeout), progress)) return false;
            }
            // A game with neither URL reaches this point directly and reports done after only the
            // get_library call.
            await RefreshLibraryAsync();
            progress.Report(L["install_done"]);
            return true;
        }
        catch
        {
            progress.Report(L["msg_daemon_down"]);
            return false;
        }
        finally
        {
            // Cleared on every exit, early returns and exceptions included.
            card.IsBusy = false;
        }
    }

    private static bool Succeeded(string? result, IProgress<string> progress)
    {
        // Only the exact text ok counts; any other answer, such as an error message, is shown as
        // progress, and null as daemon down.
        if (result == "ok") return true;
        progress.Report(result ?? L["msg_daemon_down"]);
        return false;
    }

    /// <summary>
    /// A mod loader that Proton only loads with a DLL override (BepInEx through winhttp.dll, MelonLoader
    /// through version.dll) needs that override in the game's Steam launch options.
    /// </summary>
    public static (string Framework, string SteamCommand)? DetectLaunchOptionHint(string? gamePath)
    {
        // Checks the folder on disk; BepInEx wins when both loaders are present.
        if (string.IsNullOrEmpty(gamePath) || !Directory.Exists(gamePath)) return null;
        // The DLL and the loader folder must both exist, so a stray winhttp.dll alone gives no
        // hint. The returned text goes into Steam's launch options, where %command% stands for the
        // game's own command line.
        if (File.Exists(Path.Combine(gamePath, "winhttp.dll")) && Directory.Exists(Path.Combine(gamePath, "BepInEx")))
            return ("BepInEx", "WINEDLLOVERRIDES=\"winhttp=n,b\" %command%");
        if (File.Exists(Path.Combine(gamePath, "version.dll")) && Directory.Exists(Path.Combine(gamePath, "MelonLoader")))
            return ("MelonLoader", "WINEDLLOVERRIDES=\"version=n,b\" %command%");
        return null;
    }

    // ---------------- effects ----------------

    [RelayCommand]
    private async Task PlayEffect(EffectItem effect) => await CallAsync("play_effect_by_uuid", $"{effect.AppId};{effect.Uuid}");

    [RelayCommand]
    private async Task EditEffect(EffectItem effect)
    {
        var result = await CallAsync("customize_effect", new JObject { ["app_id"] = effect.AppId, ["uuid"] = effect.Uuid }.ToString());
        if (result == null) return;
        // A missing path passes an empty first argument. The library is read again right after the
        // editor starts, not after it closes, because StartEditor does not wait for the process.
        StartEditor(JObject.Parse(result).Value<string>("path") ?? "", effect.AppId);
        await RefreshLibraryAsync();
    }

    [RelayCommand]
    private async Task RevertEffect(EffectItem effect)
    {
        // The daemon keeps the effects it loaded: registering the game again loads the original, as the editor does after a save.
        if (await CallAsync("revert_effect", new JObject { ["app_id"] = effect.AppId, ["uuid"] = effect.Uuid }.ToString()) != null)
            await CallAsync("register_app", effect.AppId);
        // Read again whatever the outcome, so the effect rows show the daemon's current state.
        await RefreshLibraryAsync();
    }

    /// <summary>The editor is found like the daemon: QUABEVIK_EDITOR_PATH names its binary.</summary>
    private void StartEditor(params string[] args)
    {
        // Read on every start, so a changed variable applies without restarting the app.
        var path = Environment.GetEnvironmentVariable("QUABEVIK_EDITOR_PATH");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Report(L["msg_editor_missing"]);
            return;
        }
        try
        {
            // No shell and ArgumentList: each argument reaches the editor as one item, with its
            // spaces and quotes kept.
            var start = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            Process.Start(start);
        }
        catch (Exception e)
        {
            Report(e.Message);
        }
    }

    public void LaunchEditorGuide() => StartEditor("--guide");

    [RelayCommand]
    private void OpenUrl(string url)
    {
        // xdg-open hands the URL to the desktop's default handler; a start failure is shown as a
        // message.
        try { Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false }); }
        catch (Exception e) { Report(e.Message); }
    }

    // ---------------- device ----------------

    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string? _deviceName;
    [ObservableProperty] private string? _vestStyle;
    [ObservableProperty] private int? _vestBattery;
    [ObservableProperty] private int? _leftBattery;
    [ObservableProperty] private int? _rightBattery;
    [ObservableProperty] private bool _hasBluetooth;

    public async Task RefreshStatusAsync()
    {
        try
        {
            // Five seconds instead of CallTimeout, because this call repeats every two seconds.
            var status = JObject.Parse(await Client.CallAsync("get_status", "", TimeSpan.FromSeconds(5)) ?? "{}");
            IsConnected = status.Value<bool>("connected");
            DeviceName = status.Value<string>("device_name");
            VestStyle = status.Value<string>("vest_style");
            // Batteries are cleared while disconnected so stale levels are not shown.
            VestBattery = IsConnected ? status.Value<int?>("vest_battery") : null;
            LeftBattery = IsConnected ? status.Value<int?>("left_battery") : null;
            RightBattery = IsConnected ? status.Value<int?>("right_battery") : null;
            HasBluetooth = status.Value<bool>("has_bluetooth");
        }
        catch
        {
            // Only the connection flag changes; name, style and batteries keep their last values.
            IsConnected = false;
        }
    }

    [RelayCommand] private void Discover() => DiscoverRequested?.Invoke();

    [RelayCommand]
    private async Task Disconnect()
    {
        await CallAsync("ble_disconnect");
        await RefreshStatusAsync();
    }

    [RelayCommand] private async Task Test() => await CallAsync("test");
    [RelayCommand] private void ToggleFeedback() => FeedbackToggleRequested?.Invoke();
    [RelayCommand] private void ShowWearingNotice() => WearingNoticeRequested?.Invoke();

    // ---------------- settings ----------------

    public double WindowWidth { get; }
    public double WindowHeight { get; }

    /// <summary>
    /// Read-modify-write of app.json, like every settings save here, so keys owned by others
    /// survive.
    /// </summary>
    public void SaveWindowSize(double width, double height) => WriteSettings(s =>
    {
        s["window_width"] = width;
        s["window_height"] = height;
    });

    [ObservableProperty] private bool _closeToTray;
    partial void OnCloseToTrayChanged(bool value) => WriteSettings(s => s["close_to_tray"] = value);

    [ObservableProperty] private bool _guideSeen;
    partial void OnGuideSeenChanged(bool value) => WriteSettings(s => s["guide_seen"] = value);

    [ObservableProperty] private int _electrical = 500;
    partial void OnElectricalChanged(int value)
    {
        // Each change is sent without waiting, and a failure shows a message through CallAsync;
        // values assigned during LoadDaemonSettingsAsync are not sent.
        if (!_loadingSettings) _ = CallAsync("set_electrical", value.ToString());
    }

    [ObservableProperty] private string _workspace = string.Empty;

    public LangOption[] Languages => L.Languages;

    public LangOption SelectedLanguage
    {
        get => L.Current;
        set
        {
            // Localizer stores the choice and the getter reads it back, so this view model keeps
            // no copy.
            L.Current = value;
            OnPropertyChanged();
            // The cards' texts come from the language: raise them again in the new one.
            foreach (var card in _allGames) card.RefreshStates();
        }
    }

    /// <summary>The daemon may still be starting with the app: it gets a few seconds before that counts as a failure.</summary>
    private async Task LoadDaemonSettingsAsync()
    {
        // Attempts 0 to 9 that throw wait 500 ms and retry; a throw on attempt 10 falls through to
        // the message. A daemon slow to start thus gets about 5 s of waits, plus call time, before
        // failure is shown.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var electrical = await Client.CallAsync("get_electrical", "", CallTimeout);
                var workspace = await Client.CallAsync("get_workspace", "", CallTimeout);
                // Set only after both answers arrived, so a retry never leaves half-applied
                // values.
                _loadingSettings = true;
                // An answer that is not an integer leaves Electrical at 500 or at its last value.
                if (int.TryParse(electrical, out var value)) Electrical = value;
                Workspace = workspace ?? string.Empty;
                return;
            }
            catch when (attempt < 10)
            {
                await Task.Delay(500);
            }
            catch
            {
                Report(L["msg_daemon_down"]);
                return;
            }
            finally
            {
                // Runs on every pass, retries included, so later user changes are sent to the
                // daemon again.
                _loadingSettings = false;
            }
        }
    }

    [RelayCommand]
    private async Task PickWorkspace()
    {
        if (PickFolderRequested == null) return;
        var path = await PickFolderRequested();
        if (!string.IsNullOrEmpty(path)) await SetWorkspaceAsync(path);
    }

    /// <summary>
    /// Sends an empty path through the same call a picked folder uses.
    /// </summary>
    [RelayCommand] private Task ResetWorkspace() => SetWorkspaceAsync(string.Empty);

    private async Task SetWorkspaceAsync(string path)
    {
        // The displayed workspace changes only once the daemon accepted it; the library is then
        // read again.
        if (await CallAsync("set_workspace", path) == null) return;
        Workspace = path;
        await RefreshLibraryAsync();
    }

    [RelayCommand] private void ReplayGuide() => GuideRequested?.Invoke();

    // ---------------- helpers ----------------

    /// <summary>A daemon call whose failure (daemon down, or an "error: …" answer) shows a message; null then.</summary>
    private async Task<string?> CallAsync(string method, string body = "")
    {
        try
        {
            var result = await Client.CallAsync(method, body, CallTimeout);
            // A null answer becomes an empty string, so null from this helper always means
            // failure. An answer starting with error, e.g. "error: not found", is shown and
            // returns null.
            if (result == null || !result.StartsWith("error", StringComparison.Ordinal)) return result ?? string.Empty;
            Report(result);
        }
        catch
        {
            Report(L["msg_daemon_down"]);
        }
        return null;
    }

    private void Report(string message) => MessageRequested?.Invoke(L["msg_error_title"], message);

    /// <summary>
    /// Under the user's application-data folder, in a quabevik subfolder.
    /// </summary>
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quabevik", "app.json");

    private static JObject ReadSettings()
    {
        try
        {
            // A missing or unparsable file yields an empty object, so every caller falls back to
            // its defaults.
            if (File.Exists(SettingsFile)) return JObject.Parse(File.ReadAllText(SettingsFile));
        }
        catch { }
        return new JObject();
    }

    private static void WriteSettings(Action<JObject> change)
    {
        try
        {
            // Read again before each change so keys written elsewhere, such as by Localizer, are
            // kept; the whole file is then rewritten. Any failure is ignored and the setting is
            // simply not saved.
            var settings = ReadSettings();
            change(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, settings.ToString());
        }
        catch { }
    }

    private static void SaveGameSetting(string key, string appId, JToken value) => WriteSettings(s =>
    {
        // Creates the per-game map when it is missing or not an object, e.g. a first save makes
        // launch_modes {"42":1}.
        if (s[key] is not JObject perGame) s[key] = perGame = new JObject();
        perGame[appId] = value;
    });
}
