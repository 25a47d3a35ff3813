/*
 * View-model for one game card that pairs a local app id and name with optional server GameInfo.
 * Cover, busy state, path and launch flags are generated observable properties. Flags such as
 * NeedUpdate, CanInstall and GamePathText are computed on each read, so the partial change hooks
 * re-announce them. EffectsInstalled and LocalModVersion raise no notifications themselves, so
 * callers must run RefreshStates after changing them for bindings to update.
 */
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using QuabeVik.App.I18n;
using QuabeVik.App.Services;

namespace QuabeVik.App.ViewModels;

public partial class GameCardItem : ObservableObject
{
    public string AppId { get; }
	public string Name { get; }
	public GameInfo? Server { get; }

	[ObservableProperty]
	private Bitmap? _cover;

	[ObservableProperty]
	private bool _isBusy;

	[ObservableProperty]
	private bool _gameInstalled;

	[ObservableProperty]
	private string? _gamePath;

	public bool EffectsInstalled { get; set; }
	/// <summary>
	/// -1 means no mod is installed; ModInstalled and NeedUpdate are derived from this value.
	/// </summary>
	public int LocalModVersion { get; set; } = -1;
	[ObservableProperty]
	private bool _useWineLaunch;

	[ObservableProperty]
	private bool _useProtonCompanion;

	public string? RunCmd { get; set; }

	/// <summary>
	/// Raised with the new value whenever UseWineLaunch changes, including changes made through
	/// LaunchModeIndex.
	/// </summary>
	public event System.Action<GameCardItem, bool>? WineLaunchChanged;

	// Single-selection launch mode: 0=Direct(none), 1=Wine, 2=ProtonCompanion.
	public int LaunchModeIndex
	{
		// If both flags were true, Proton companion wins, so true/true reads as 2.
		get => UseProtonCompanion ? 2 : (UseWineLaunch ? 1 : 0);
		set
		{
			// Each case clears the other flag before setting its own, so the two are never true
			// together. Any other value, such as -1 or 5, clears both.
			switch (value)
			{
				case 1: UseProtonCompanion = false; UseWineLaunch = true; break;
				case 2: UseWineLaunch = false; UseProtonCompanion = true; break;
				default: UseWineLaunch = false; UseProtonCompanion = false; break;
			}
			OnPropertyChanged(nameof(LaunchModeIndex));
		}
	}

	public event System.Action<GameCardItem, bool>? ProtonCompanionChanged;

	partial void OnUseWineLaunchChanged(bool value)
	{
		OnPropertyChanged(nameof(LaunchModeIndex));
		WineLaunchChanged?.Invoke(this, value);
	}

	partial void OnUseProtonCompanionChanged(bool value)
	{
		OnPropertyChanged(nameof(LaunchModeIndex));
		ProtonCompanionChanged?.Invoke(this, value);
	}

	public bool ModInstalled => LocalModVersion >= 0;
	public bool IsInstalledBucket => ModInstalled || EffectsInstalled;
	/// <summary>
	/// For example, server ModVersion 3 with local 2 needs an update, while local -1 never does
	/// because ModInstalled is false.
	/// </summary>
	public bool NeedUpdate => Server is not null
		&& ModInstalled && Server.ModVersion > LocalModVersion;

	public bool HasGuide => !string.IsNullOrEmpty(Server?.GuideUrl);

	/// True whenever the guide button should appear: either the server has a
	/// guide URL, or the game was flagged "install manually".
	public bool ShowGuideButton => HasGuide || (Server?.InstallManual ?? false);
	public bool IsManageable => Server is not null;
	public bool CanUninstall => IsManageable && IsInstalledBucket;
	/// <summary>
	/// Checks the file system on every read, so the result only refreshes when a change
	/// notification makes bindings read it again.
	/// </summary>
	public bool HasValidPath => !string.IsNullOrEmpty(GamePath) && Directory.Exists(GamePath);
	public bool CanInstall => Server is not null && HasValidPath && !IsBusy;

	public string GamePathText => string.IsNullOrEmpty(GamePath)
		? Localizer.Instance["gamepath_not_set"]
		: GamePath!;

	/// <summary>
	/// CanInstall depends on IsBusy but has no notification of its own.
	/// </summary>
	partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanInstall));

	partial void OnGamePathChanged(string? value)
	{
		OnPropertyChanged(nameof(GamePathText));
		OnPropertyChanged(nameof(HasValidPath));
		OnPropertyChanged(nameof(CanInstall));
	}

	public GameCardItem(string appId, string name, GameInfo? server)
	{
		AppId = appId;
		Name = name;
		Server = server;
	}

	/// Re-publish computed states after install/uninstall.
	public void RefreshStates()
	{
		// Announces the plain properties and every flag derived from them, so views pick up
		// install state that was set without notifications.
		OnPropertyChanged(nameof(EffectsInstalled));
		OnPropertyChanged(nameof(ModInstalled));
		OnPropertyChanged(nameof(IsInstalledBucket));
		OnPropertyChanged(nameof(CanUninstall));
		OnPropertyChanged(nameof(NeedUpdate));
		OnPropertyChanged(nameof(GamePathText));
		OnPropertyChanged(nameof(HasValidPath));
		OnPropertyChanged(nameof(CanInstall));
	}
}
