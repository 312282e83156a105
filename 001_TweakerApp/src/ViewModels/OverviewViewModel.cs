/*
 * The view model behind the system overview page. It fills a spec list, findings, observations, a
 * headline and a measurement card from a scan result, and samples live CPU, GPU and memory load
 * once a second. A scan arrives either through Accept, when a fresh result is handed to the page,
 * or through LoadAsync, which replays the main view model's last scan and recounts open
 * recommendations off the UI thread. Show rebuilds every collection, then UpdateHeadline and
 * RaiseState refresh the derived text. Hard-drive rows get an Optimize action that runs the
 * Windows defragmenter, with progress mirrored to the row, the shell status and the taskbar. While
 * one runs, _optimizing holds its drive letter and disables every row's Optimize command, so only
 * one optimization runs at a time.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Benchmark;
using Tweaker.Core.Engine;
using Tweaker.Core.Findings;
using Tweaker.Runtime.Scanning;
using Tweaker.Windows.Processes;

namespace Tweaker.App.ViewModels;

public sealed partial class OverviewViewModel : PageViewModel, IStalePage, IScanConsumer
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Sampled by SampleLiveAsync on a thread-pool thread, never on the UI thread.
    /// </summary>
    private readonly SystemMonitor _monitor = new();
    /// <summary>
    /// Created and started in the constructor, so live sampling begins as soon as the view model
    /// exists.
    /// </summary>
    private readonly DispatcherTimer _liveTimer;
    /// <summary>
    /// Set while a sample is in flight, so a tick that fires before the previous SampleOnce
    /// finishes is skipped instead of overlapping it.
    /// </summary>
    private bool _sampling;

    /// <summary>
    /// Shown until the first Show or LoadAsync replaces it through UpdateHeadline.
    /// </summary>
    private string _headline = "Scanning system";
    private string? _measurementTitle;
    private string? _measurementDetail;
    private BottleneckReport? _bottleneck;
    private int _openRecommendations;
    /// <summary>
    /// Copy of Findings.Count taken in Show for the State grid. Info-level observations are not
    /// counted.
    /// </summary>
    private int _findingCount;

    private ICommand? _openTweaksCommand;
    private ICommand? _openBenchmarkCommand;
    private ICommand? _toggleCommand;
    private ICommand? _openOptimizationCommand;

    /// <summary>
    /// Letter of the drive being optimized, or null when idle; every Optimize command can run only
    /// while this is null.
    /// </summary>
    private string? _optimizing;
    /// <summary>
    /// Last percentage reported by the defragmenter, read by ShowOptimize to build the button text.
    /// </summary>
    private int _optimizePercent;

    public override string Title => "Overview";
    public override string Icon => "\uE80F";
    public override string Group => "System";

    public bool Stale { get; set; }

    public string Headline
    {
        get => _headline;
        private set => Set(ref _headline, value);
    }

    /// <summary>
    /// Findings changes do not raise this by themselves, so Show raises it after refilling the
    /// collection.
    /// </summary>
    public bool HasFindings => Findings.Count > 0;

    public ObservableCollection<SpecRow> System { get; } = [];
    public ObservableCollection<FindingRow> Findings { get; } = [];
    public ObservableCollection<FindingRow> Observations { get; } = [];
    /// <summary>
    /// SampleLiveAsync writes these rows by index (0 CPU, 1 busiest core, 2 GPU, 3 memory), so
    /// their order must not change.
    /// </summary>
    public ObservableCollection<LiveRow> Live { get; } = [new("CPU", 100), new("Busiest core", 100), new("GPU", 100), new("Memory", 100)];

    /// <summary>
    /// Built anew on every read, so bindings only see new values after RaiseState. The runtime row
    /// is Off when not running, otherwise On or Not responding.
    /// </summary>
    public IReadOnlyList<StateRow> State =>
    [
        new("Administrator", App.Host.Elevated ? "Yes" : "No", App.Host.Elevated ? StatusKind.Positive : StatusKind.Warning),
        new("Runtime", _main.Runtime.IsRunning ? _main.Runtime.IsResponsive ? "On" : "Not responding" : "Off",
            _main.Runtime.IsRunning ? _main.Runtime.IsResponsive ? StatusKind.Signal : StatusKind.Fault : StatusKind.Off),
        new("Active optimizations", _main.ActiveChanges.ToString(CultureInfo.InvariantCulture), _main.ActiveChanges > 0 ? StatusKind.Positive : StatusKind.Off),
        new("Findings", _findingCount.ToString(CultureInfo.InvariantCulture), _findingCount > 0 ? StatusKind.Warning : StatusKind.Positive),
        new("Last scan", _main.LastScanText, StatusKind.Neutral),
    ];

    /// <summary>
    /// Tells bindings to re-read State, for example after admin, runtime or active-change values
    /// held by _main change.
    /// </summary>
    public void RaiseState() => Raise(nameof(State));

    public bool HasMeasurement => _bottleneck is not null;

    public string? MeasurementTitle
    {
        get => _measurementTitle;
        private set => Set(ref _measurementTitle, value);
    }

    public string? MeasurementDetail
    {
        get => _measurementDetail;
        private set => Set(ref _measurementDetail, value);
    }

    public BottleneckReport? Bottleneck
    {
        get => _bottleneck;
        private set
        {
            // HasMeasurement is derived from this field, so it is raised after the new value is
            // stored.
            Set(ref _bottleneck, value);
            Raise(nameof(HasMeasurement));
        }
    }

    public int OpenRecommendations
    {
        get => _openRecommendations;
        private set
        {
            // HasRecommendations is derived from this count, so it is raised after each change.
            Set(ref _openRecommendations, value);
            Raise(nameof(HasRecommendations));
        }
    }

    public bool HasRecommendations => OpenRecommendations > 0;

    public ICommand ScanCommand => _main.ScanCommand;

    public ICommand OpenTweaksCommand => _openTweaksCommand ??= new RelayCommand
        (() => { _main.Navigate(_main.Tweaks); });

    public ICommand OpenBenchmarkCommand => _openBenchmarkCommand ??= new RelayCommand
        (() => { _main.Navigate(_main.Benchmark); });

    /// <summary>
    /// Flips the expanded state of the FindingRow passed as the command parameter; any other
    /// parameter is ignored.
    /// </summary>
    public ICommand ToggleCommand => _toggleCommand ??= new RelayCommand(p =>
    {
        if (p is FindingRow row)
        {
            row.IsExpanded = !row.IsExpanded;
        }
    });

    /// <summary>
    /// Opens the Tweaks page and selects the finding's first suggested tweak; the can-execute check
    /// disables the command for rows without one.
    /// </summary>
    public ICommand OpenOptimizationCommand => _openOptimizationCommand ??= new RelayCommand(p =>
    {
        if (p is FindingRow row && row.TweakId is { } id)
        {
            _main.Navigate(_main.Tweaks);
            _main.Tweaks.SelectById(id);
        }
    }, p => p is FindingRow { TweakId: not null });

    public OverviewViewModel(MainViewModel main)
    {
        _main = main;

        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // DispatcherTimer ticks on the UI thread, so the awaits in SampleLiveAsync resume there
        // and the Live rows are updated on that thread.
        _liveTimer.Tick += async (_, _) => await SampleLiveAsync();
        _liveTimer.Start();
    }

    private async Task SampleLiveAsync()
    {
        if (_sampling)
        {
            return;
        }

        _sampling = true;

        try
        {
            // Runs the blocking sample on the thread pool. Only the push into the Live rows
            // happens after the await.
            var s = await Task.Run(_monitor.SampleOnce);
            var used = s.TotalMb - s.AvailableMb;
            // With 16384 MB total and 4096 MB available, used is 12288 MB and the result is 75%. A
            // total of 0 yields 0 instead of dividing by zero.
            var memPercent = s.TotalMb > 0 ? 100.0 * used / s.TotalMb : 0;

            Live[0].Push(s.CpuTotal, $"{s.CpuTotal:F0}%");
            Live[1].Push(s.CpuMaxCore, $"{s.CpuMaxCore:F0}%");
            // When no GPU counter exists, the row still receives a value of 0 but shows a dash as
            // its text.
            Live[2].Push(s.Gpu3D ?? 0, s.Gpu3D is { } g ? $"{g:F0}%" : "–");
            Live[3].Push(memPercent, $"{memPercent:F0}%");

            Live[0].Detail = "All cores";
            Live[1].Detail = "Sets CPU-bound FPS";
            Live[2].Detail = s.Gpu3D is null ? "No GPU counter" : "3D engine";
            // For 12288 MB used of 16384 MB this reads "12.0 of 16 GB".
            Live[3].Detail = string.Create(CultureInfo.InvariantCulture, $"{used / 1024.0:F1} of {s.TotalMb / 1024.0:F0} GB");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Host.Log.Debug("live sample: " + ex.Message);
        }
        finally
        {
            // Cleared in every case so later ticks are not skipped for good.
            _sampling = false;
        }
    }

    public void Accept(ScanResult result)
    {
        // Fills the page from the pushed scan, then marks it loaded through the base page.
        Show(result);
        MarkLoaded();
    }

    protected override async Task LoadAsync()
    {
        var last = _main.LastScan;
        if (last is not null)
        {
            var host = App.Host;
            // Assesses every catalog tweak against the host facts on the thread pool and counts
            // those recommended but not yet applied.
            var open = await Task.Run(() => host.Catalog.All
                .Select(t => host.Engine.Assess(t, host.Facts))
                .Count(a => a.Recommended && a.Status.State is not TweakState.Applied));

            // Only fills the page when Accept has not already shown a scan, so a newer result is
            // not overwritten by LastScan. It runs before the fresh count is set, so the count
            // stored with that scan does not replace it.
            if (System.Count == 0)
            {
                Show(last);
            }

            OpenRecommendations = open;
            UpdateHeadline();
            RaiseState();
        }
    }

    private void Show(ScanResult r)
    {
        // The spec list is rebuilt first, so System.Count is non-zero afterwards, which is what
        // LoadAsync checks.
        BuildSpec(r.Report);

        Findings.Clear();
        Observations.Clear();

        foreach (var f in r.Findings)
        {
            // Only the first suggested tweak is linked. The name stays null when there is none or
            // the catalog cannot find it.
            var suggested = f.SuggestedTweaks.FirstOrDefault();
            var row = new FindingRow(f, suggested is null ? null : App.Host.Catalog.Find(suggested)?.Name);
            (f.Severity == Severity.Info ? Observations : Findings).Add(row);
        }

        _findingCount = Findings.Count;
        Raise(nameof(HasFindings));
        // Takes the count stored with this scan; LoadAsync then overwrites it with a fresh count.
        OpenRecommendations = r.Recommendations;

        // The measurement card shows the most recent capture on record, from any experiment.
        var latest = App.Host.Experiments.All()
            .SelectMany(e => e.Baseline.Concat(e.Variant).Select(run => (e, run)))
            .OrderByDescending(x => x.run.CapturedAt)
            .FirstOrDefault();
        // Null when no experiment holds any run, because FirstOrDefault then returns the default
        // tuple.
        var last = latest.run;

        // Only the newest capture is checked, so if it has no bottleneck the card shows "Not
        // measured yet" even when older captures have one.
        if (last?.Bottleneck is { } b)
        {
            Bottleneck = b;
            MeasurementTitle = BenchmarkViewModel.LimiterText(b.Primary);
            MeasurementDetail = string.Create(CultureInfo.InvariantCulture, $"{latest.e.Process}, {MainViewModel.Stamp(last.CapturedAt)}. " +
                $"{last.Stats.AvgFps:F0} FPS average, {last.Stats.Low1Average:F0} FPS 1% low.");
        }
        else
        {
            Bottleneck = null;
            MeasurementTitle = "Not measured yet";
            MeasurementDetail = "A capture in a game shows whether the CPU, the GPU or a frame cap sets the frame rate. That decides which optimizations can help.";
        }

        UpdateHeadline();
        RaiseState();
    }

    private void UpdateHeadline()
    {
        // Three findings and one open recommendation give "3 things need attention · 1
        // optimization recommended".
        var findings = Findings.Count switch
        {
            0 => "Nothing needs attention",
            1 => "1 thing needs attention",
            var n => string.Create(CultureInfo.InvariantCulture, $"{n} things need attention"),
        };

        var recs = OpenRecommendations == 0
            ? "no open recommendations"
            : OpenRecommendations == 1
                ? "1 optimization recommended"
                : $"{OpenRecommendations} optimizations recommended";

        Headline = $"{findings} · {recs}";
    }

    private void BuildSpec(Tweaker.Windows.Scanning.SystemReport r)
    {
        System.Clear();

        var c = r.Cpu;
        // For 8 cores, 16 threads, no hybrid layout, one 32768 KB L3 and X3D this builds "8 cores,
        // 16 threads, 32 MB L3, X3D". SizeKb / 1024 is integer division, so sizes are whole
        // megabytes.
        var cores = $"{c.Cores} cores, {c.LogicalProcessors} threads" +
            (c.Hybrid ? $" ({c.PerformanceCores} P + {c.EfficiencyCores} E)" : "") +
            (c.L3Caches.Count > 0
                ? ", " + string.Join(" + ", c.L3Caches.Select(l => $"{l.SizeKb / 1024} MB")) + " L3"
                : "") +
            (c.DualCcdX3d ? ", dual-CCD X3D" : c.X3d ? ", X3D" : "");
        System.Add(new SpecRow("CPU", Short(c.Name), cores));

        // Dedicated before integrated, so the hardware that does the work stands first.
        foreach (var g in r.Gpus.OrderByDescending(g => g.Discrete))
        {
            System.Add(new SpecRow(g.Discrete ? "GPU" : "Integrated GPU", Short(g.Name),
                string.Create(CultureInfo.InvariantCulture, $"{g.VramMb / 1024.0:F0} GB VRAM · driver {g.DriverVersion}")));
        }

        var m = r.Memory;
        // The first module stands for all of them. With no modules the type and speed print empty
        // and the detail is blank.
        var module = m.Modules.FirstOrDefault();
        System.Add(new SpecRow("Memory", string.Create(CultureInfo.InvariantCulture, $"{m.TotalMb / 1024.0:F0} GB {module?.Type} · {module?.ConfiguredMts} MT/s"),
            module is null ? "" : $"{m.Modules.Count} × {module.CapacityMb / 1024} GB, rated {module.RatedMts} MT/s",
            m.BelowRatedSpeed || m.Modules.Count == 1));

        AddDrives(r.Storage);
        System.Add(new SpecRow("Windows", $"{r.Os.ProductName} {r.Os.DisplayVersion}",
            $"Build {r.Os.Build}.{r.Os.Ubr} · {r.Power.ActiveSchemeName ?? "Unknown"} power plan"));
    }

    private void AddDrives(Tweaker.Windows.Scanning.StorageInfo storage)
    {
        // Only the first drive row carries the "Storage" label; the rest leave it blank so the
        // drives read as one group.
        var first = true;

        // Drive letter order, so this reads the way the machine labels it.
        foreach (var d in storage.Disks.OrderBy(d => d.DriveLetters.FirstOrDefault() ?? "~"))
        {
            var letters = string.Join(" ", d.DriveLetters);
            // An SSD counts as NVMe only when its bus name contains "NVMe", ignoring case.
            var kind = d.Media switch
            {
                "SSD" when d.Bus.Contains("NVMe", StringComparison.OrdinalIgnoreCase) => "NVMe SSD",
                "SSD" => "SSD",
                "HDD" => "Hard drive",
                _ => "Drive",
            };

            // Each volume whose letter belongs to this disk adds a "free of total" part to the
            // detail text.
            var volumes = storage.Volumes
                .Where(v => d.DriveLetters.Contains(v.Letter, StringComparer.OrdinalIgnoreCase))
                .Select(v => $"{v.FreeGb:N0} of {v.TotalGb:N0} GB free");

            // 512 gives "512 GB"; 1920 gives "1.9 TB" and 2000 gives "2 TB", since terabytes are
            // counted in thousands and "0.#" drops a trailing zero.
            var size = d.SizeGb < 1000 ? $"{d.SizeGb} GB" : string.Create(CultureInfo.InvariantCulture, $"{d.SizeGb / 1000.0:0.#} TB");
            var hdd = d.Media == "HDD";
            var target = d.DriveLetters.FirstOrDefault();

            // Trim drops the leading spaces when the disk has no letters.
            var device = $"{letters}  {DiskName(d.Name)} · {size}".Trim();

            var row = new SpecRow(first ? "Storage" : "", device,
                string.Join(" · ", new[] { kind }.Concat(volumes)), hdd)
            {
                // Only hard drives with a letter get an Optimize action. It is disabled while any
                // drive is being optimized.
                Action = hdd && target is not null
                    ? new AsyncCommand(() => OptimizeAsync(target), () => _optimizing is null) : null,
            };

            if (row.HasAction)
            {
                // Sets the first button text, or the running percentage when BuildSpec is rerun
                // during an optimization of this drive.
                ShowOptimize(row, target!);
            }

            System.Add(row);
            first = false;
        }
    }

    /// <summary>
    /// The button shows Optimize, or the percentage while this drive is being optimized.
    /// </summary>
    private void ShowOptimize(SpecRow row, string letter)
    {
        // The drive letter is compared without regard to case, matching how the letter is found in
        // RowFor.
        var here = string.Equals(_optimizing, letter, StringComparison.OrdinalIgnoreCase);

        row.IsBusy = here;
        row.ActionText = here ? string.Create(CultureInfo.InvariantCulture, $"Optimizing {_optimizePercent}%") : "Optimize";
    }

    /// <summary>
    /// Finds the row by its text starting with the letter, because BuildSpec may replace the rows
    /// while an optimization runs.
    /// </summary>
    private SpecRow? RowFor(string letter) =>
        System.FirstOrDefault(r => r.HasAction && r.Value.StartsWith(letter, StringComparison.OrdinalIgnoreCase));

    private async Task OptimizeAsync(string letter)
    {
        // Without elevation the work cannot run here. The dialog offers the Windows tool or an
        // elevated restart, and this call ends either way.
        if (!App.Host.Elevated)
        {
            var choice = await Shell.ChooseAsync(new DialogRequest
            {
                Title = $"Optimize drive {letter}",
                Body = "Optimizing a drive needs administrator rights. You can open Windows' " +
                    "Optimize Drives, which asks for them itself, or restart MITAREL Tweaker as " +
                    "administrator to run it here with progress.",
                ConfirmText = "Open Optimize Drives",
                AlternateText = "Restart as administrator",
            });

            if (choice == DialogChoice.Confirm)
            {
                Tweaker.Runtime.Maintenance.DriveOptimizer.OpenWindowsTool();
            }
            else if (choice == DialogChoice.Alternate)
            {
                _main.RestartElevatedCommand.Execute(null);
            }

            return;
        }

        if (!await Shell.ConfirmAsync(
            $"Optimize drive {letter}",
            "Windows defragments the hard drive with its own Optimize Drives tool. Depending on " +
            "how full and fragmented the drive is, this takes from a few minutes to over an hour. " +
            "You can keep using the PC; games on this drive load more slowly until it is done. " +
            "Windows also does this once a week on its own; running it now helps after copying " +
            "a lot of data onto the drive.",
            "Optimize now"))
        {
            return;
        }

        // Set before requerying, so every Optimize button turns disabled at once.
        _optimizing = letter;
        _optimizePercent = 0;
        CommandManager.InvalidateRequerySuggested();

        // The percentage drives the taskbar marker, so a defragmentation longer than a movie
        // can be checked from across the room.
        var progress = new Progress<int>(p =>
        {
            _optimizePercent = p;

            if (RowFor(letter) is { } row)
            {
                ShowOptimize(row, letter);
            }

            Shell.Progress(string.Create(CultureInfo.InvariantCulture, $"Optimizing {letter} · {p}%"), p / 100.0);
            _main.Taskbar(p / 100.0);
        });

        if (RowFor(letter) is { } started)
        {
            ShowOptimize(started, letter);
        }

        Shell.Progress($"Optimizing {letter} · 0%");

        try
        {
            // The optimizer is started on the thread pool; progress still reaches the UI through
            // the Progress instance.
            var result = await Task.Run(() => Tweaker.Runtime.Maintenance.DriveOptimizer.OptimizeAsync(letter, progress));

            if (result.Success)
            {
                Shell.Report(ActivityLevel.Success, $"Drive {letter} optimized");
            }
            else
            {
                Shell.Report(ActivityLevel.Warning, $"Drive {letter} could not be optimized", result.Error is null ? null : [result.Error]);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Shell.Error(ex);
        }
        finally
        {
            // Cleared in every case, so Optimize becomes available again after success, failure or
            // an exception.
            _optimizing = null;
            Shell.Progress(null);
            _main.Taskbar();

            // Looks the row up again, since it may have been rebuilt while the drive was
            // optimized.
            if (RowFor(letter) is { } done)
            {
                ShowOptimize(done, letter);
            }

            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Windows reports NVMe drives as "Product NVMe Samsung SSD …"; the NVMe already
    /// appears as the kind, so it is dropped from the name.
    /// </summary>
    private static string DiskName(string name)
    {
        // "Model X 500GB NVMe" becomes "Model X": the NVMe token and a size token with no space
        // inside it are removed.
        return string.Join(" ", name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !t.Equals("NVMe", StringComparison.OrdinalIgnoreCase)
                && !SizeToken().IsMatch(t)));
    }

    /// <summary>
    /// Matches a whole token such as "512GB", "1.5TB" or "2 tb"; a size split into two tokens, like
    /// "1" and "TB", does not match.
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+)?\s?(GB|TB)$", RegexOptions.IgnoreCase)]
    private static partial Regex SizeToken();

    /// <summary>
    /// Windows echoes vendor brand marks and Intel's generation prefix back into the CPU
    /// name, which only adds noise to a spec list.
    /// </summary>
    private static string Short(string name)
    {
        // Removes the brand marks and the listed generation prefixes, shortens the GeForce prefix,
        // replaces double spaces left behind and trims the ends.
        return name.Replace("(R)", "").Replace("(TM)", "").Replace("12th Gen ", "")
            .Replace("13th Gen ", "").Replace("14th Gen ", "")
            .Replace("NVIDIA GeForce ", "GeForce ").Replace("  ", " ").Trim();
    }
}
