/*
 * Runtime page that starts and stops a background RuntimeWatcher, mirrors its game and change
 * events into bindable state and a log, and lists a one-second sample of running processes by how
 * they would be treated. Starting builds the watcher on the thread pool, subscribes to its events,
 * then runs its loop under a CancellationTokenSource that stopping cancels and awaits. Option
 * setters and the exclude toggle save a new RuntimeConfig through Save, which also pushes it to a
 * live watcher. LoadAsync fills _all once, and ApplyFilter only re-slices that list into
 * Processes, keeping the selected PID when it is still shown.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Knowledge;
using Tweaker.Runtime;
using Tweaker.Runtime.Games;
using Tweaker.Windows.Processes;

namespace Tweaker.App.ViewModels;

public sealed class RuntimeViewModel : PageViewModel
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Created in StartCoreAsync; StopAsync cancels this token and awaits _loop, and clears
    /// _watcher, which Save and the event handlers check before touching it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private RuntimeWatcher? _watcher;
    private bool _running;
    private string? _gameText = "";
    private string? _gameDetail;
    private string? _hooks;
    private int _sessionChanges;
    private RuntimeConfig _config;
    private List<ProcessRow> _all = [];
    private ProcessRow? _selected;
    private FilterOption? _filter;
    private bool _showLog;
    private bool _starting;
    private ICommand? _toggleCommand;
    private ICommand? _toggleLogCommand;
    private ICommand? _closeCommand;
    private ICommand? _toggleExcludeCommand;

    public RuntimeViewModel(MainViewModel main)
    {
        _main = main;
        _config = App.Host.Config;
        Log = [];
        Processes = [];
        Filters = [new FilterOption("Throttled in games"), new FilterOption("Excluded"), new FilterOption("All processes")];
        Summary = "";
    }

    public override string Title => "Runtime";
    public override string Icon => "\uE7FC";
    public override string Group => "System";

    public bool IsRunning
    {
        get => _running;
        private set
        {
            // When Set reports no change, the dependent notifications and the main view model
            // callback are skipped.
            if (!Set(ref _running, value)) { return; }
            Raise(nameof(StateText));
            Raise(nameof(IsRunningToggle));
            _main.RuntimeStateChanged();
        }
    }

    /// <summary>
    /// The watcher counts as stalled when its last tick is older than three polls plus ten seconds;
    /// with PollSeconds = 2 that is 2 * 3 + 10 = 16 seconds. Stopped or unstarted counts as
    /// responsive.
    /// </summary>
    public bool IsResponsive => !IsRunning || _watcher is null
        || DateTime.UtcNow - _watcher.LastTickUtc < TimeSpan.FromSeconds(_config.PollSeconds * 3 + 10);

    public string StateText => IsRunning
        ? _watcher?.CurrentGame is { } game ? $"On · {game.Title} is running" : "On · waiting for a game"
        : "Off · background apps are not throttled";

    public bool IsRunningToggle
    {
        get => IsRunning;
        // A switch bound here starts or stops through ToggleCommand, so it gets the same guards as
        // the button; writing the current value does nothing.
        set { if (value != IsRunning) { ToggleCommand.Execute(null); } }
    }

    public string? GameText { get => _gameText; private set { Set(ref _gameText, value); Raise(nameof(HasGame)); } }
    public bool HasGame => GameDetail is not null;
    public string? GameDetail { get => _gameDetail; private set { Set(ref _gameDetail, value); Raise(nameof(HasGame)); } }
    public string? Hooks { get => _hooks; private set => Set(ref _hooks, value); }
    public int SessionChanges { get => _sessionChanges; private set => Set(ref _sessionChanges, value); }

    public ObservableCollection<LogLine> Log { get; }
    public ObservableCollection<ProcessRow> Processes { get; }
    public IReadOnlyList<FilterOption> Filters { get; }

    public FilterOption? Filter
    {
        get => _filter;
        // Null is ignored, so a list control clearing its selection does not drop the active
        // filter.
        set { if (value is not null && Set(ref _filter, value)) { ApplyFilter(); } }
    }

    public string Summary { get; private set; }

    public ProcessRow? Selected
    {
        get => _selected;
        // Selection and the log panel are exclusive: picking a row hides the log, and ShowLog
        // clears the selection.
        set { if (!Set(ref _selected, value)) { return; } if (value is not null) { ShowLog = false; } Raise(nameof(HasSelection)); }
    }

    public bool HasSelection => Selected is not null;

    public bool ShowLog { get => _showLog; set { if (Set(ref _showLog, value) && value) { Selected = null; } } }

    // Options. Every change is saved and applied to a running optimizer immediately.
    public bool EcoQosBackground
    {
        get => _config.EcoQosBackground;
        // Each option setter copies the host's current config with one field changed and hands it
        // to Save.
        set => Save(App.Host.Config with { EcoQosBackground = value });
    }

    public bool EcoQosBrowsers
    {
        get => _config.EcoQosBrowsers;
        set => Save(App.Host.Config with { EcoQosBrowsers = value });
    }

    public bool GamePriority
    {
        get => _config.GamePriorityAboveNormal;
        set => Save(App.Host.Config with { GamePriorityAboveNormal = value });
    }

    public bool GameHighQos
    {
        get => _config.GameHighQos;
        set => Save(App.Host.Config with { GameHighQos = value });
    }

    public bool InspectModules
    {
        get => _config.InspectGameModules;
        set => Save(App.Host.Config with { InspectGameModules = value });
    }

    private void Save(RuntimeConfig config)
    {
        _config = config;
        App.Host.SaveConfig(_config);
        // All five options are raised because the whole config object was replaced.
        foreach (var name in new[] { nameof(EcoQosBackground), nameof(EcoQosBrowsers), nameof(GamePriority), nameof(GameHighQos), nameof(InspectModules) }) { Raise(name); }

        // Not awaited; ApplyToWatcherAsync catches its own exceptions and reports them through
        // Shell.
        if (_watcher is { } watcher) { _ = ApplyToWatcherAsync(watcher, config); }
    }

    private async Task ApplyToWatcherAsync(RuntimeWatcher watcher, RuntimeConfig config)
    {
        try
        {
            // UpdateConfig runs on the thread pool; its report counts processes taken out of
            // efficiency mode by the new settings and those that failed.
            var report = await Task.Run(() => watcher.UpdateConfig(config));
            if (report.Restored > 0) { Add($"{report.Restored} processes left efficiency mode", false); }
            if (report.Failed > 0) { Shell.Report(ActivityLevel.Error, $"{report.Failed} processes could not leave efficiency mode", report.Messages, toast: true); }
            if (report.Restored == 0 && report.Failed == 0) { Add("Settings saved and active", false); }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Shell.Error(ex); }
    }

    public ICommand ToggleCommand => _toggleCommand ??= new AsyncCommand(ToggleAsync);

    public ICommand ToggleLogCommand => _toggleLogCommand ??= new RelayCommand(() => ShowLog = !ShowLog);

    public ICommand CloseCommand => _closeCommand ??= new RelayCommand(() => { Selected = null; ShowLog = false; });

    /// <summary>
    /// Enabled only for a ProcessRow whose CanToggle is true.
    /// </summary>
    public ICommand ToggleExcludeCommand => _toggleExcludeCommand ??= new AsyncCommand(p => ToggleExcludeAsync((ProcessRow)p), p => p is ProcessRow r && r.CanToggle);

    protected override async Task LoadAsync()
    {
        // The first load defaults to the throttled filter; LoadAsync may switch it to all
        // processes below.
        _filter ??= Filters[0];
        var kb = App.Host.Knowledge;
        var never = _config.NeverTouch.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The thread-pool lambda reads these locals, not fields that an option change could
        // replace mid-sample.
        var cfg = _config;

        // One sample, taken once per View Model load. The counts and the table come from the same instant, so
        // switching the filter redraws the list instead of sampling the whole system again.
        _all = await Task.Run(() => new ProcessSampler(kb).Sample(TimeSpan.FromSeconds(1))
            .Where(p => p.Pid > 4)
            .OrderByDescending(p => p.CpuPercent).ThenByDescending(p => p.WorkingSetMb)
            .Take(80)
            .Select(p =>
            {
                // Rows are limited to PIDs above 4 and the 80 busiest by CPU, then working set,
                // before each is classified.
                var known = kb.Find(p.Name);
                // && binds tighter than ||, so nothing is throttled unless EcoQosBackground is on;
                // then a known eco app, an optional one with EcoQosBrowsers on, or a name in
                // ExtraEcoQos qualifies.
                var eco = cfg.EcoQosBackground && (known?.EcoQos == true || cfg.EcoQosBrowsers && known?.EcoQosOptional == true || cfg.ExtraEcoQos.Contains(p.Name, StringComparer.OrdinalIgnoreCase));
                // Order decides the treatment: protected (by the sampler or a launcher, voice,
                // streaming or capture category) beats excluded, which beats throttled.
                var treatment = p.Protected || known?.Category is ProcessCategory.Launcher or ProcessCategory.Voice or ProcessCategory.Streaming or ProcessCategory.CaptureTool ? Treatment.Protected
                    : never.Contains(p.Name) ? Treatment.Excluded
                    : eco ? Treatment.Throttled
                    : Treatment.None;
                // KB/s to MB/s: 512 read plus 512 write gives 1.0, shown as "1.0 MB/s"; under 0.05
                // shows a dash.
                var io = (p.IoReadKBps + p.IoWriteKBps) / 1024.0;
                // CPU under 0.05 shows "0"; rows at 5% CPU or 2048 MB and above are flagged as
                // outliers.
                return new ProcessRow(p.Name, p.Pid, p.CpuPercent,
                    p.CpuPercent < 0.05 ? "0" : p.CpuPercent.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                    p.WorkingSetMb.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                    io < 0.05 ? "–" : io.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " MB/s",
                    p.Product ?? (p.Category != ProcessCategory.Normal ? p.Category.ToString() : ""),
                    PriorityName(ProcessControl.GetPriority(p.Pid)), treatment,
                    CpuOutlier: p.CpuPercent >= 5, RamOutlier: p.WorkingSetMb >= 2048,
                    EcoNow: ProcessControl.GetEcoQos(p.Pid) == EcoQosState.Eco);
            })
            .ToList());

        Filters[0].Count = _all.Count(r => r.Treatment == Treatment.Throttled);
        Filters[1].Count = _all.Count(r => r.Treatment == Treatment.Excluded);
        Filters[2].Count = _all.Count;
        // An empty throttled view falls back to all processes so the table is not blank.
        if (_filter == Filters[0] && Filters[0].Count == 0) { _filter = Filters[2]; }
        Raise(nameof(Filter));

        var waiting = Filters[0].Count;
        // One app reads "1 running app switches", three read "3 running apps switch".
        Summary = waiting == 0 ? "No known background apps would be throttled right now." : $"{waiting} running {(waiting == 1 ? "app switches" : "apps switch")} to efficiency mode while a game runs.";
        Raise(nameof(Summary));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        if (_filter is null) { return; }
        // The selection is carried over by PID; if the row is not in the new view, Selected
        // becomes null.
        var keep = Selected?.Pid;
        Processes.Clear();
        foreach (var row in _all.Where(r => ReferenceEquals(_filter, Filters[0]) ? r.Treatment == Treatment.Throttled
            : ReferenceEquals(_filter, Filters[1]) ? r.Treatment == Treatment.Excluded
            : true))
        {
            Processes.Add(row);
        }
        Selected = Processes.FirstOrDefault(p => p.Pid == keep);
    }

    /// <summary>
    /// Maps the Windows process priority class values; null or any other value gives "Unknown".
    /// </summary>
    private static string PriorityName(uint? p) => p switch
    {
        0x0000_0040 => "Low",
        0x0000_4000 => "Below normal",
        0x0000_0020 => "Normal",
        0x0000_8000 => "Above normal",
        0x0000_0080 => "High",
        0x0000_0100 => "Realtime",
        _ => "Unknown"
    };

    private async Task ToggleExcludeAsync(ProcessRow row)
    {
        var never = _config.NeverTouch.ToList();
        // An excluded row is removed from NeverTouch case-insensitively; any other row is
        // appended.
        var removing = row.Treatment == Treatment.Excluded;
        if (removing) { never.RemoveAll(n => n.Equals(row.Name, StringComparison.OrdinalIgnoreCase)); }
        else { never.Add(row.Name); }
        Save(_config with { NeverTouch = never });

        Shell.Report(ActivityLevel.Info, removing ? $"{row.Name} is throttled in games again" : $"{row.Name} is never throttled", toast: true);
        await ReloadAsync();
        // The row is found again by name after the reload; if the filter now hides it, the row
        // from _all is selected instead.
        Selected = Processes.FirstOrDefault(p => p.Name == row.Name)
            ?? _all.FirstOrDefault(p => p.Name == row.Name);
    }

    private async Task ToggleAsync()
    {
        if (IsRunning) { await StopAsync(false); } else { await StartAsync(); }
    }

    private void RememberEnabled(bool enabled)
    {
        if (_config.RuntimeEnabled == enabled) { return; }
        _config = App.Host.Config with { RuntimeEnabled = enabled };
        try { App.Host.SaveConfig(_config); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Host.Log.Warn("runtime state not saved", ex); }
    }

    // Reading the game libraries scans drives, so the optimizer is set up off the dispatcher under a
    // "Reading game libraries" progress. The button must not queue a second start while that is still running.
    public async Task StartAsync()
    {
        // _starting blocks a second start while the first is still reading libraries.
        if (IsRunning || _starting) { return; }
        _starting = true;
        try { await StartCoreAsync(); }
        // IsRunning is raised again, so the switch the user flipped shows Off after a failed start.
        catch (Exception ex) when (ex is not OutOfMemoryException) { Shell.Error(ex); Raise(nameof(IsRunning)); }
        finally { _starting = false; }
    }

    private async Task StartCoreAsync()
    {
        Shell.Progress("Reading game libraries");
        // Progress is cleared in finally, so a throwing constructor does not leave it shown.
        try { _watcher = await Task.Run(() => new RuntimeWatcher(App.Host, _config)); }
        finally { Shell.Progress(null); }

        // Each handler marshals its work to the dispatcher through Ui, because bound properties
        // and the ObservableCollection log are changed there.
        _watcher.GameStarted += (g, o) => Ui(() =>
        {
            GameText = g.Title;
            GameDetail = $"{g.Name}, PID {g.Pid}, detected through {(g.Source == DetectionSource.Library ? "the game library" : "your list")}";
            Hooks = !o.Inspectable ? "Game process cannot be inspected (anti-cheat protection, or module inspection is off)"
                : o.Hooks.Count == 0 ? "No overlays in the game process. Graphics API: " + string.Join(", ", o.GraphicsApis)
                : "Loaded in the game process: " + string.Join(", ", o.Hooks.Select(h => h.Product));
            // _watcher? covers a queued handler that runs after StopAsync cleared the watcher; the
            // count is then 0.
            SessionChanges = _watcher?.Session?.State.Changes.Count ?? 0;
            Add($"Game detected: {g.Title}", true);
            if (SessionChanges == 0) { Add("No matching background processes, nothing changed", false); }
            Raise(nameof(StateText));
            _main.RuntimeStateChanged();
            Shell.Report(ActivityLevel.Info, $"Game session started: {g.Title}", toast: true);
        });
        _watcher.ChangesApplied += changes => Ui(() =>
        {
            foreach (var c in changes)
            {
                // Priority changes carry the new class as a number in After; text that does not
                // parse prints "unknown".
                var text = c.Kind switch
                {
                    RuntimeChangeKind.EcoQos => c.After == "High" ? $"{c.Name} runs with high performance QoS" : $"{c.Name} runs in efficiency mode",
                    RuntimeChangeKind.Priority => $"{c.Name} priority set to {PriorityName(uint.TryParse(c.After, out var p) ? p : null).ToLowerInvariant()}",
                    RuntimeChangeKind.Suspend => $"{c.Name} suspended",
                    RuntimeChangeKind.CpuSets => $"{c.Name} scheduled on the performance cores",
                    RuntimeChangeKind.MemoryPriority => $"{c.Name} memory priority lowered",
                    _ => $"{c.Name} runs in efficiency mode"
                };
                Add(text, false);
            }
            SessionChanges = _watcher?.Session?.State.Changes.Count ?? 0;
        });
        _watcher.GameEnded += (g, report) => Ui(() =>
        {
            GameText = ""; GameDetail = null; Hooks = null; SessionChanges = 0;
            Add(report.Complete ? $"{g.Title} ended, {report.Restored} changes restored" : $"{g.Title} ended, {report.Failed} changes could not be restored", true);
            Raise(nameof(StateText));
            _main.RuntimeStateChanged();
            if (report.Complete) { Shell.Report(ActivityLevel.Success, $"Game session ended: {g.Title}", report.Messages, toast: true); }
            else { Shell.Report(ActivityLevel.Error, $"Game session ended: {report.Failed} changes could not be restored", report.Messages, toast: true); }
        });
        _watcher.HeuristicCandidate += g => Ui(() => Add($"Possible game without a library entry: {g.Name} (not optimized)", false));
        _watcher.Error += ex => Ui(() => Add($"Error: {ex.Message}", true));

        // The loop task is kept so StopAsync can wait for it to finish after cancelling.
        _cts = new CancellationTokenSource();
        _loop = _watcher.RunAsync(_cts.Token);
        // IsRunning is set after the loop starts, so its notifications and RuntimeStateChanged see
        // the new watcher.
        IsRunning = true;
        RememberEnabled(true);
        Add($"Started, {_watcher.LibrarySize} games known", true);
        Shell.Report(ActivityLevel.Info, "Runtime optimizer started", toast: true);
    }

    /// <summary>Re-reads the game libraries.</summary>
    public void ReloadGames() => _watcher?.ReloadGames();

    public async Task StopAsync(bool keepEnabled = true)
    {
        // The toggle passes false to record the optimizer as disabled; the default leaves the
        // saved flag alone. This runs even when nothing is running.
        if (!keepEnabled) { RememberEnabled(false); }
        if (!IsRunning) { return; }
        _cts?.Cancel();
        // Waiting for the loop lets it finish before the watcher is dropped and the UI is reset.
        if (_loop is not null) { await _loop; }
        // The stopped watcher is dropped, so option changes are no longer pushed to it.
        _watcher = null;
        IsRunning = false;
        GameText = ""; GameDetail = null; Hooks = null; SessionChanges = 0;
        Add("Stopped, all changes restored", true);
        Shell.Report(ActivityLevel.Success, "Runtime optimizer stopped, processes restored", toast: true);
    }

    private void Add(string line, bool important)
    {
        // Newest entries go first; the oldest are trimmed from the end to keep at most 200 lines.
        Log.Insert(0, new LogLine(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), line, important));
        while (Log.Count > 200) { Log.RemoveAt(Log.Count - 1); }
    }

    /// <summary>
    /// BeginInvoke queues the action and returns without waiting, so handlers run in order on the
    /// dispatcher later.
    /// </summary>
    private static void Ui(Action a) => Application.Current.Dispatcher.BeginInvoke(a);
}
