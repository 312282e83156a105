/*
 * Runs the games page. It lists detected and custom games as tiles, and when one is selected it
 * switches to a detail view. That view shows per-game settings, insights, pacing advice and the
 * Windows settings. LoadAsync reads game statuses, CPU topology, displays and the system report on
 * a worker thread, rebuilds both collections and reselects the open game by profile id. Select is
 * the one place that replaces the selection: it resets settings and notes, starts the background
 * loads for installed games and raises every detail property.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;
using Tweaker.Runtime.Games;
using Tweaker.Windows;
using Tweaker.Windows.Gpu;
using Tweaker.Windows.Processes;
using Tweaker.Windows.Scanning;

namespace Tweaker.App.ViewModels;

/// <summary>Per-game optimization: detection, global runtime settings, FPS measurement.</summary>
public sealed partial class GamesViewModel : PageViewModel, IStalePage
{
    readonly MainViewModel _main;
    /// <summary>
    /// The service wraps the host's game store and is shared by every partial file of this class.
    /// </summary>
    readonly GameService _service = new(App.Host.GameStore);
    GameStatus? _selected;
    GameSettings _settings = GameSettings.Default;
    CpuTopology _topology = new([]);
    DisplayMode? _display;
    GpuVendor _vendor;
    string _gpuName = "", _cpuName = "";
    FramePacingAdvice? _pacing;
    string? _fivemCache;
    long _temporaryBytes, _repairBytes;
    bool _cacheBusy;
    string? _settingsNote;
    ICommand? _openCommand, _backCommand, _addCustomCommand;

    /// <summary>The detail overview shown for the selected game.</summary>
    public GameVisual? Visual => _visual;
    GameVisual? _visual;

    public override string Title => "Games";
    public override string Icon => "\uE7FC";
    public override string Group => "System";
    public bool Stale { get; set; }

    public ObservableCollection<GameRow> Games { get; } = [];
    /// <summary>Game tiles and the add tile for the grid.</summary>
    public ObservableCollection<object> Tiles { get; } = [];

    public GamesViewModel(MainViewModel main)
    {
        // The two rows are built once here and reused for every game; only their assessments
        // change.
        _main = main;
        Dvr = new WindowsSettingRow("gamedvr.background-recording.off", "Game Bar background recording",
            "\"Record what happened\" encodes the game image all the time. Turning it off keeps manual recordings and screenshots, and does not change Game Mode.",
            offText: "Recording", onText: "Off");
        Pcie = new WindowsSettingRow("power.pcie-aspm.off-ac", "PCI Express power saving",
            "Experimental. Link State Power Management off on AC power: may reduce wake-up latency of the GPU and SSD, increases power draw.",
            offText: "On (power saving)", onText: "Off");
    }
    public bool IsDetail => _selected is not null;
    public bool IsList => _selected is null;

    public ICommand OpenCommand => _openCommand ??= new RelayCommand(p =>
    {
        if (p is GameRow row) Select(row.Status);
    });

    public ICommand BackCommand => _backCommand ??= new RelayCommand(() =>
    {
        Select(null);
        // Back leaves the detail view and starts a list refresh without awaiting it.
        ReloadAsync();
    });

    public ICommand AddCustomCommand => _addCustomCommand ??= new AsyncCommand(AddCustomAsync);

    async Task AddCustomAsync()
    {
        var exe = PickExecutable("Add custom game");
        if (exe is null) return;
        try
        {
            // AddCustom runs off the UI thread; an InvalidOperationException from it is shown to
            // the user as information.
            var entry = await Task.Run(() => _service.AddCustom(exe));
            _main.Runtime.ReloadGames();
            await ReloadAsync();
            // After the reload, the new game is opened if a row with its profile id is found.
            var row = Games.FirstOrDefault(g => g.Status.Profile.Id == entry.ProfileId);
            if (row is not null) Select(row.Status);
            Shell.Report(ActivityLevel.Success, $"{entry.DisplayName} added", [entry.ExecutablePath], true);
        }
        catch (InvalidOperationException e)
        {
            await Shell.InfoAsync("Add custom game", e.Message);
        }
    }

    protected override async Task LoadAsync()
    {
        var host = App.Host;
        var (games, topology, displays, report, visuals) = await Task.Run(() =>
        {
            var statuses = _service.Refresh();
            // Visuals are built in the same order as the statuses, so index i below pairs each row
            // with its own visual.
            return (statuses, CpuTopology.Read(), DisplayInfo.Read(), host.Report,
                statuses.Select(s => GameVisual.For(s.Profile, s.ExecutablePath)).ToList());
        });
        _topology = topology;
        _display = displays.FirstOrDefault();
        // Discrete adapters sort first, and among equals the report order decides; with no adapter
        // at all the name is "Unknown".
        var gpu = report.Gpus.OrderByDescending(g => g.Discrete).FirstOrDefault();
        _gpuName = gpu?.Name ?? "Unknown";
        var vendor = gpu?.Vendor;
        // The vendor string is matched by substring, ignoring case, in this order; the first match
        // wins, and null or no match gives Unknown.
        _vendor = vendor is null ? GpuVendor.Unknown
            : vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
            : vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase) || vendor.Contains("Advanced Micro", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
            : vendor.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel
            : GpuVendor.Unknown;
        _cpuName = report.Cpu.Name;
        Games.Clear();
        Tiles.Clear();
        for (var i = 0; i < games.Count; i++)
        {
            // Each row reads the runtime state through this callback, so it sees later changes
            // without being rebuilt.
            var row = new GameRow(games[i], visuals[i], () => _main.Runtime.IsRunning);
            Games.Add(row);
            Tiles.Add(row);
        }
        // The add tile is always placed after all game rows.
        Tiles.Add(AddGameTile.Instance);
        if (_selected is not null)
            Select(games.FirstOrDefault(s => s.Profile.Id == _selected.Profile.Id));
        Raise(nameof(HasHybridCpu));
    }

    public GameStatus? Selected => _selected;
    public string DetailName => _selected?.Profile.Name ?? "";
    public string DetailEdition => _selected?.Profile.IsCustom == true ? "Custom" : _selected?.Profile.EditionLabel ?? "";
    public string? DetailPath => _selected?.ExecutablePath;
    public bool IsInstalled => _selected is { State: GameState.Installed };
    public bool IsNotDetected => _selected is { State: GameState.NotDetected };
    public bool IsPathInvalid => _selected is { State: GameState.PathInvalid };
    public bool IsCustom => _selected?.Profile.IsCustom ?? false;
    /// <summary>
    /// The null-forgiving access is covered, because IsInstalled is only true when something is
    /// selected.
    /// </summary>
    public bool IsFiveM => IsInstalled && _selected!.Profile.IsFiveM;
    public string? SettingsNote { get => _settingsNote; private set => Set(ref _settingsNote, value); }

    public IReadOnlyList<InsightGroup> Insights { get => _insights; private set { _insights = value; Raise(nameof(Insights)); Raise(nameof(HasInsights)); } }
    IReadOnlyList<InsightGroup> _insights = [];
    public bool HasInsights => _insights.Count > 0;
    public bool ShowGenericLatency => _selected is { } s && !GameInsights.CoversLatency(s.Profile);
    public bool GeneralExpanded { get => _generalExpanded; set => Set(ref _generalExpanded, value); }
    bool _generalExpanded;
    public string GeneralSummary =>
        $"{Preset} preset · runtime optimizer {(_main.Runtime.IsRunning ? "On" : "Off").ToLowerInvariant()}";

    /// <summary>Replaces the detail overview: recommendations, monitoring and status only.</summary>
    void Select(GameStatus? status)
    {
        // The general section collapses only when a different game is opened, not when the same
        // one is refreshed.
        if (status?.Profile.Id != _selected?.Profile.Id) GeneralExpanded = false;
        _selected = status;
        _visual = status is null ? null : Games.FirstOrDefault(g => g.Status.Profile.Id == status.Profile.Id)?.Visual;
        Insights = [];
        // Any other selection advances the load counter too, so a pending load is dropped.
        if (status is { State: GameState.Installed }) LoadInsightsAsync(status); else _insightLoad++;
        // Saved per-game settings take priority; otherwise the global configuration is shown, and
        // the note below explains this.
        _settings = status?.Entry is { SettingsSaved: true } e ? e.Settings : GameSettings.FromGlobal(App.Host.Config);
        SettingsNote = status?.Entry is { SettingsSaved: true } ? null
            : "Shown: the global runtime settings, which apply to this game until you change something here.";
        foreach (var n in new[] { nameof(IsDetail), nameof(IsList), nameof(Selected), nameof(DetailName), nameof(DetailEdition), nameof(DetailPath),
            nameof(IsInstalled), nameof(IsNotDetected), nameof(IsPathInvalid), nameof(IsCustom), nameof(IsFiveM), nameof(SystemCpu), nameof(SystemGpu),
            nameof(SystemDisplay), nameof(RuntimeText), nameof(RuntimeKind), nameof(CanStartRuntime),
            nameof(Visual), nameof(ShowGenericLatency), nameof(GeneralSummary) }) Raise(n);
        RaiseSettings();
        // Pacing advice, the Windows settings and the cache size are loaded only for installed
        // games, and those loads are not awaited.
        if (status is { State: GameState.Installed })
        {
            _pacing = FramePacing.Advise(_display, _vendor, status.Profile.NativeReflex);
            foreach (var n in new[] { nameof(PacingDisplay), nameof(PacingCap), nameof(PacingLatency), nameof(PacingRefreshNote), nameof(GpuProfileText) })
                Raise(n);
            LoadWindowsSettingsAsync();
            if (status.Profile.IsFiveM) MeasureCacheAsync();
        }
        CommandManager.InvalidateRequerySuggested();
    }

    async Task LoadInsightsAsync(GameStatus status)
    {
        // Each load takes a number. If Select or a newer load raised the counter during the await,
        // this result is stale and is dropped.
        var load = ++_insightLoad;
        var ctx = new InsightContext(_display, _vendor, InsightPaths.System);
        var sections = await Task.Run(() => GameInsights.For(status, ctx));
        if (load != _insightLoad) return;
        Insights = [.. sections.Select(s => new InsightGroup(s))];
    }
    int _insightLoad;

}
