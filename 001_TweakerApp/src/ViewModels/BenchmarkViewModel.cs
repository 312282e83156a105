/*
 * Drives a before-and-after frame-time experiment and a standalone capture analysis. It lists
 * stored experiments and shows the selected one as phase steps, run rows, comparison rows,
 * readouts and charts. User actions (create, capture, import, apply, confirm, finish, keep,
 * revert) go to ExperimentService on a worker thread, and each then calls ReloadSelected, which
 * re-reads the experiment, replaces its list item and rebuilds the detail through
 * RefreshDetailAsync. AnalyzeFileAsync skips experiments and shows one CSV through QuickResult.
 * ShowList, ShowDetail and ShowAnalysis pick the view from Current and QuickResult, and the Can*
 * properties gate the commands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Media;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Benchmark;
using Tweaker.Core.Engine;
using Tweaker.Runtime.Benchmark;
using Tweaker.Runtime.Games;

namespace Tweaker.App.ViewModels;

/// <summary>
/// Turns a tweak's effect on real game frame times from guesswork into a measurement:
/// capture a baseline, change something, capture again, and let the statistics decide.
/// </summary>
public sealed class BenchmarkViewModel : PageViewModel
{
    /// <summary>
    /// Told through SystemChanged after a tweak is applied or reverted, since both alter the system
    /// outside this page.
    /// </summary>
    private readonly MainViewModel _main;
    private ExperimentItem? _selected;
    private bool _hasPresentMon;
    private bool _capturing;
    private bool _creating;
    private string? _newSuggestion;
    private BottleneckReport? _lastBottleneck;
    /// <summary>
    /// Frame-time series for the chart: the newest baseline run and the newest after-change run, or
    /// a single analyzed capture in the variant slot.
    /// </summary>
    private double[]? _ftBaseline, _ftVariant;
    private double[]? _dotAvgA, _dotAvgB, _dotLowA, _dotLowB;
    private string? _quickResult;
    private string? _pendingTweak;

    private const string ManualOption = "Manual change (game setting, driver, BIOS)";

    public BenchmarkViewModel(MainViewModel main)
    {
        _main = main;
        // The factory looks PresentMon up from the configured path and the tools folder when
        // invoked, and returns null when none is found, so the service gets no capture provider.
        Service = new ExperimentService(
            App.Host,
            () =>
            {
                var path = PresentMonTool.Find(App.Host.Config.PresentMonPath, App.Host.Paths.Tools)?.Path;
                return path is null ? null : new PresentMonCaptureProvider(path);
            });
        // The manual option is always the first entry, and the tweak ids follow in order of tweak
        // name. IsManualChange compares against this exact text.
        ChangeOptions.Add(ManualOption);
        foreach (var tweak in App.Host.Catalog.All
            .Where(t => t.IsApplicableKind)
            .OrderBy(t => t.Name))
        {
            ChangeOptions.Add(tweak.Id);
        }
    }

    public override string Title => "Benchmark";
    public override string Icon => "\uE9D9";
    public override string Group => "Measure";

    public ExperimentService Service { get; }

    public ObservableCollection<ExperimentItem> Experiments { get; } = [];

    private string _presentMonStatus = "Looking for PresentMon";
    public string PresentMonStatus { get => _presentMonStatus; private set => Set(ref _presentMonStatus, value); }

    public bool HasPresentMon { get => _hasPresentMon; private set => Set(ref _hasPresentMon, value); }

    private string _captureStatus = "";
    public string CaptureStatus { get => _captureStatus; private set => Set(ref _captureStatus, value); }

    public bool IsCapturing
    {
        get => _capturing;
        private set
        {
            // Set returns false when the value is unchanged, so the dependent properties are
            // raised only on a real transition.
            if (!Set(ref _capturing, value))
            {
                return;
            }

            foreach (var p in new[] { nameof(CanCapture), nameof(CanApplyTweak), nameof(CanConfirmManual), nameof(CanFinish), nameof(CanDecide), nameof(CanConfirmReboot) })
            {
                Raise(p);
            }
            // Makes WPF re-query CanExecute, so the command buttons follow the new capture state
            // at once.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsCreating { get => _creating; set => Set(ref _creating, value); }
    public bool ShowDetail => Current is not null;
    /// <summary>
    /// ShowList and ShowAnalysis exclude each other: with no experiment open, a non-null
    /// QuickResult switches the list view to the analysis view.
    /// </summary>
    public bool ShowList => Current is null && QuickResult is null;
    public bool ShowAnalysis => Current is null && QuickResult is not null;
    public bool HasExperiments => Experiments.Count > 0;

    public ExperimentItem? Selected
    {
        get => _selected;
        set
        {
            // Only a real change starts a refresh, and it is not awaited; RefreshDetailAsync
            // discards frame times that arrive after the selection moved on.
            if (Set(ref _selected, value))
            {
                _ = RefreshDetailAsync();
            }
        }
    }

    public Experiment? Current => Selected?.Experiment;

    public string? NextStep => Current?.NextStep;
    public string? Conclusion => Current?.Conclusion;
    public string? Notes => Current?.Notes is { Count: > 0 } notes ? string.Join("\n", notes) : null;

    /// <summary>
    /// A tweak shows its catalog name, or its raw id when the catalog no longer has it. A manual
    /// change shows its free-text description.
    /// </summary>
    public string? ChangeText => Current is null
        ? null
        : Current.TweakId is { } id
            ? App.Host.Catalog.Find(id)?.Name ?? id
            : "Manual: " + Current.ManualChange;

    public BottleneckReport? LastBottleneck { get => _lastBottleneck; private set => Set(ref _lastBottleneck, value); }

    /// <summary>Summary of an imported, not connected, capture.</summary>
    public string? QuickResult
    {
        get => _quickResult;
        private set
        {
            // Both views are raised even when the value is unchanged; ShowDetail is left to the
            // RaiseDetail calls that follow.
            Set(ref _quickResult, value);
            Raise(nameof(ShowList));
            Raise(nameof(ShowAnalysis));
        }
    }

    public double[]? FrametimeBaseline { get => _ftBaseline; private set => Set(ref _ftBaseline, value); }
    public double[]? FrametimeVariant { get => _ftVariant; private set => Set(ref _ftVariant, value); }
    public bool HasFrametimes => FrametimeBaseline is not null || FrametimeVariant is not null;

    /// <summary>One dot per run for the two trend charts. Average and 1% lows can then be
    /// compared as well, not only their means, so noise shows up as it is.</summary>
    public double[]? DotAvgBaseline { get => _dotAvgA; private set => Set(ref _dotAvgA, value); }
    public double[]? DotAvgVariant { get => _dotAvgB; private set => Set(ref _dotAvgB, value); }
    public double[]? DotLowBaseline { get => _dotLowA; private set => Set(ref _dotLowA, value); }
    public double[]? DotLowVariant { get => _dotLowB; private set => Set(ref _dotLowB, value); }
    public bool HasRuns => Runs.Count > 0;

    public ObservableCollection<RunRow> Runs { get; } = [];
    public ObservableCollection<ComparisonRow> Comparison { get; } = [];
    public ObservableCollection<Readout> Readouts { get; } = [];
    public ObservableCollection<PhaseStep> Steps { get; } = [];

    /// <summary>
    /// A capture needs a capture phase, no pending restart, a located PresentMon and no capture
    /// already running.
    /// </summary>
    public bool CanCapture =>
        Current is { Phase: ExperimentPhase.Baseline or ExperimentPhase.AfterChange, RebootPending: false }
        && HasPresentMon && !IsCapturing;

    public bool CanApplyTweak => Current is { Phase: ExperimentPhase.TweakPending, TweakId: not null } && !IsCapturing;
    public bool CanConfirmManual => Current is { Phase: ExperimentPhase.TweakPending, TweakId: null } && !IsCapturing;
    /// <summary>
    /// Finishing needs at least two after-change runs.
    /// </summary>
    public bool CanFinish => Current is { Phase: ExperimentPhase.AfterChange, Variant: { Count: >= 2 } } && !IsCapturing;
    public bool CanDecide => Current is { Phase: ExperimentPhase.Decide, Decision: ExperimentDecision.Pending } && !IsCapturing;
    public bool CanConfirmReboot => Current is { Phase: ExperimentPhase.AfterChange, RebootPending: true } && !IsCapturing;
    public bool InCapturePhase => Current is { Phase: ExperimentPhase.Baseline or ExperimentPhase.AfterChange };

    public string NewProcess { get => _newProcess; set => Set(ref _newProcess, value); }
    private string _newProcess = "";

    public string? NewSuggestion
    {
        get => _newSuggestion;
        set
        {
            // Picking a suggestion copies it into NewProcess, and a null pick leaves the typed
            // process alone.
            if (Set(ref _newSuggestion, value) && value is not null)
            {
                NewProcess = value;
            }
        }
    }

    public string NewChange
    {
        get => _newChange;
        set
        {
            // A null assignment is ignored, so NewChange always holds either the manual option or
            // an id.
            if (value is not null && Set(ref _newChange, value))
            {
                Raise(nameof(IsManualChange));
            }
        }
    }
    private string _newChange = ManualOption;

    public bool IsManualChange => NewChange == ManualOption;

    public string NewManual { get => _newManual; set => Set(ref _newManual, value); }
    private string _newManual = "";

    /// <summary>
    /// Defaults of 3 runs, 60 s of capture and 5 s of warm-up, passed as they are to
    /// Service.Create.
    /// </summary>
    public int NewRuns { get => _newRuns; set => Set(ref _newRuns, value); }
    private int _newRuns = 3;

    public int NewDuration { get => _newDuration; set => Set(ref _newDuration, value); }
    private int _newDuration = 60;

    public int NewWarmup { get => _newWarmup; set => Set(ref _newWarmup, value); }
    private int _newWarmup = 5;

    public ObservableCollection<string> ChangeOptions { get; } = [];
    public ObservableCollection<string> ProcessSuggestions { get; } = [];

    // Commands
    public ICommand NewCommand => field ??=
        new RelayCommand(() => IsCreating = true);
    public ICommand CancelNewCommand => field ??=
        new RelayCommand(() => IsCreating = false);
    public ICommand BackCommand => field ??=
        new RelayCommand(() =>
        {
            // Clearing both the selection and QuickResult leads back to the list view, and the
            // charts and bottleneck are emptied with it.
            Selected = null;
            QuickResult = null;
            FrametimeBaseline = FrametimeVariant = null;
            LastBottleneck = null;
            RaiseDetail();
        });
    public ICommand OpenCommand => field ??=
        new RelayCommand(p => { if (p is ExperimentItem i) Selected = i; });
    /// <summary>
    /// Enabled only with a non-blank process and, for a manual change, a non-blank description.
    /// </summary>
    public ICommand CreateCommand => field ??=
        new AsyncCommand(CreateAsync, () => NewProcess.Trim().Length > 0 && (!IsManualChange || NewManual.Trim().Length > 0));
    public ICommand CaptureCommand => field ??=
        new AsyncCommand(CaptureAsync, () => CanCapture);
    public ICommand ImportCommand => field ??=
        new AsyncCommand(ImportAsync, () => InCapturePhase && !IsCapturing);
    public ICommand ApplyChangeCommand => field ??=
        new AsyncCommand(ApplyChangeAsync, () => CanApplyTweak);
    public ICommand ConfirmManualCommand => field ??=
        new AsyncCommand(
            () => Do(() => Service.ConfirmManualChange(Current!.Id), "Change confirmed"),
            () => CanConfirmManual);
    public ICommand ConfirmRebootCommand => field ??=
        new AsyncCommand(
            () => Do(() => Service.ConfirmReboot(Current!.Id), "Restart confirmed"),
            () => CanConfirmReboot);
    public ICommand FinishCommand => field ??=
        new AsyncCommand(() => Do(() => Service.Finish(Current!.Id), "Experiment evaluated"), () => CanFinish);
    public ICommand KeepCommand => field ??=
        new AsyncCommand(() => Do(() => Service.Keep(Current!.Id), "Change kept"), () => CanDecide);
    /// <summary>
    /// Revert is open while the decision is pending, or earlier in the after-change phase once a
    /// snapshot exists, so an applied tweak can be undone before finishing.
    /// </summary>
    public ICommand RevertCommand => field ??=
        new AsyncCommand(RevertAsync, () => !IsCapturing && (CanDecide || (Current?.Phase == ExperimentPhase.AfterChange && Current.SnapshotId is not null)));
    public ICommand DownloadPresentMonCommand => field ??=
        new AsyncCommand(DownloadAsync, () => !HasPresentMon);
    public ICommand AnalyzeCsvCommand => field ??=
        new AsyncCommand(AnalyzeCsvAsync);

    /// <summary>
    /// Lets another page open the creation form with the process already filled in.
    /// </summary>
    public void PrepareForGame(string process)
    {
        NewProcess = process;
        IsCreating = true;
    }

    /// <summary>
    /// The id is kept in _pendingTweak as well, so LoadAsync can select it again if ChangeOptions
    /// does not hold it yet.
    /// </summary>
    public void PrepareExperiment(string tweakId)
    {
        _pendingTweak = tweakId;
        if (ChangeOptions.Contains(tweakId))
        {
            NewChange = tweakId;
        }
        IsCreating = true;
    }

    protected override async Task LoadAsync()
    {
        var host = App.Host;
        // PresentMon lookup, the game library scan and loading the experiments run off the UI
        // thread, and only the collection updates below run on it.
        var (located, all, processes) = await Task.Run(() =>
        {
            var l = PresentMonTool.Find(host.Config.PresentMonPath, host.Paths.Tools);
            // Executables are reduced to distinct file names in sorted order, for matching by
            // process name.
            var names = GameLibrary.Scan()
                .Where(g => g.Executable is not null)
                .Select(g => Path.GetFileName(g.Executable)!)
                .Distinct()
                .Order()
                .ToList();
            return (l, host.Experiments.All(), names);
        });

        HasPresentMon = located is not null;
        PresentMonStatus = located is null
            ? "Not installed. Captures need Intel PresentMon; importing CSV files works without it."
            : Path.GetFileName(located.Path) + ", signed by " + located.Signer;

        if (_pendingTweak is not null && ChangeOptions.Contains(_pendingTweak))
        {
            NewChange = _pendingTweak;
        }
        ProcessSuggestions.Clear();
        foreach (var p in processes)
        {
            ProcessSuggestions.Add(p);
        }

        // The selected id is kept so the same experiment stays open after the list is rebuilt. If
        // it is no longer there, the selection becomes null.
        var selectedId = Selected?.Id;
        Experiments.Clear();
        foreach (var e in all)
        {
            Experiments.Add(new ExperimentItem(e));
        }
        Raise(nameof(HasExperiments));
        // The backing field is set directly, so the Selected setter starts no second refresh
        // beside the one awaited below.
        _selected = Experiments.FirstOrDefault(x => x.Id == selectedId);
        Raise(nameof(Selected));
        await RefreshDetailAsync();
    }

    private void RaiseDetail()
    {
        foreach (var p in new[]
        {
            nameof(Current), nameof(NextStep), nameof(Conclusion), nameof(Notes), nameof(ChangeText),
            nameof(CanCapture), nameof(CanApplyTweak), nameof(CanConfirmManual), nameof(CanFinish), nameof(CanDecide), nameof(CanConfirmReboot),
            nameof(InCapturePhase), nameof(HasFrametimes), nameof(HasRuns), nameof(ShowDetail), nameof(ShowList), nameof(ShowAnalysis)
        })
        {
            Raise(p);
        }
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task RefreshDetailAsync()
    {
        Runs.Clear();
        Comparison.Clear();
        // A standalone capture analysis keeps its readouts, since nothing below rebuilds them.
        if (!ShowAnalysis) Readouts.Clear();
        Steps.Clear();
        var experiment = Current;
        if (experiment is not null)
        {
            // Opening an experiment drops any standalone analysis, so the detail view takes over.
            QuickResult = null;
            var current = experiment.Phase switch
            {
                ExperimentPhase.Baseline => 0,
                ExperimentPhase.TweakPending => 1,
                ExperimentPhase.AfterChange => 2,
                _ => 3
            };
            var labels = new[] { "Measure baseline", experiment.TweakId is null ? "Make the change" : "Apply the change", "Measure again", "Decide" };
            for (var i = 0; i < 4; i++)
            {
                Steps.Add(new PhaseStep(i + 1, labels[i],
                    i < current || experiment.Phase == ExperimentPhase.Decide ? "done" : i == current ? "current" : "todo"));
            }

            foreach (var (label, list, isVariant) in new[]
            {
                ("Baseline", experiment.Baseline, false),
                ("After change", experiment.Variant, true)
            })
            {
                // Rows are numbered within each group from 1, baseline first; isVariant marks the
                // after-change rows.
                for (var i = 0; i < list.Count; i++)
                {
                    var r = list[i];
                    Runs.Add(new RunRow($"{label} {i + 1}",
                        F(r.Stats.AvgFps, "F1"),
                        F(r.Stats.Low1Average, "F1"),
                        F(r.Stats.Low01Average, "F1"),
                        F(r.Stats.StutterTimePercent, "F2"),
                        LimiterText(r.Bottleneck?.Primary),
                        r.Imported ? "Imported" : "PresentMon",
                        isVariant));
                }
            }

            // Comparison stays null until the service fills it, and the empty fallback then leaves
            // the table empty. A missing delta is shown as "from 0" and a missing p-value as a
            // dash.
            foreach (var c in experiment.Comparison ?? [])
            {
                Comparison.Add(new ComparisonRow(
                    c.Metric,
                    F(c.MeanA, "F2"),
                    F(c.MeanB, "F2"),
                    F(c.StdDevA, "F2") + " / " + F(c.StdDevB, "F2"),
                    c.DeltaPercent is { } delta ? Pct(delta) : "from 0",
                    c.Verdict,
                    VerdictText(c.Verdict),
                    c.PValue is { } p ? F(p, "F3") : "–"));
            }

            BuildReadouts(experiment);
            // One value per run, in run order, for the trend charts of average and 1% low.
            DotAvgBaseline = experiment.Baseline.Select(r => r.Stats.AvgFps).ToArray();
            DotAvgVariant = experiment.Variant.Select(r => r.Stats.AvgFps).ToArray();
            DotLowBaseline = experiment.Baseline.Select(r => r.Stats.Low1Average).ToArray();
            DotLowVariant = experiment.Variant.Select(r => r.Stats.Low1Average).ToArray();
            // Baseline runs come first, so LastOrDefault picks the newest after-change run whenever
            // one exists, and the newest baseline run before that. With no runs at all the
            // bottleneck is null.
            LastBottleneck = experiment.Baseline.Concat(experiment.Variant).LastOrDefault()?.Bottleneck;

            // Both CSV files are parsed on a worker thread from the newest run of each group.
            var (before, after) = await Task.Run(() => (
                Frametimes(experiment.Baseline.LastOrDefault(), experiment.Process),
                Frametimes(experiment.Variant.LastOrDefault(), experiment.Process)));
            // The selection may have changed during the await, so frame times are stored only
            // while the same experiment is still shown.
            if (Current == experiment)
            {
                FrametimeBaseline = before;
                FrametimeVariant = after;
            }
        }
        else if (QuickResult is null)
        {
            FrametimeBaseline = FrametimeVariant = null;
            LastBottleneck = null;
        }

        RaiseDetail();
    }

    /// <summary>
    /// Invariant culture keeps a period as the decimal separator on every system locale.
    /// </summary>
    private static string F(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);

    private void BuildReadouts(Experiment e)
    {
        // Averages one metric over each group's runs and takes the verdict from the comparison row
        // whose Metric matches. For example, a before value of 100 and an after value of 110 give
        // "110.0", "before 100.0" and Pct(10) = "+10.0%". A before value of 0 gets no percentage,
        // which avoids a division by zero.
        Readout Make(string label, Func<FrameStats, double> sel, string unit, string fmt, string metric)
        {
            var before = e.Baseline.Count > 0 ? e.Baseline.Average(r => sel(r.Stats)) : (double?)null;
            var after = e.Variant.Count > 0 ? e.Variant.Average(r => sel(r.Stats)) : (double?)null;
            var verdict = e.Comparison?.FirstOrDefault(m => m.Metric == metric)?.Verdict ?? Verdict.Inconclusive;
            if (after is not null && before is not null)
            {
                return new Readout(label, F(after.Value, fmt), unit, "before " + F(before.Value, fmt), before is 0 ? null : Pct(100 * (after.Value - before.Value) / before.Value), verdict);
            }

            // With only one group measured, its value stands alone with no "before" text and an
            // inconclusive verdict. With neither group measured, it shows a dash.
            var single = after ?? before;
            return new Readout(label, single is double v ? F(v, fmt) : "–", unit, null, null, Verdict.Inconclusive);
        }

        Readouts.Add(Make("Average", s => s.AvgFps, "fps", "F1", "Avg FPS"));
        Readouts.Add(Make("1% low", s => s.Low1Average, "fps", "F1", "1% low (avg)"));
        Readouts.Add(Make("0.1% low", s => s.Low01Average, "fps", "F1", "0.1% low (avg)"));
        Readouts.Add(Make("Frame time P99", s => s.P99FrameTimeMs, "ms", "F2", "—"));
        Readouts.Add(Make("Stutter", s => s.StutterTimePercent, "%", "F2", "Stutter time %"));
    }

    private static double[]? Frametimes(RunRecord? run, string process)
    {
        // No run, or a run whose CSV is gone, leaves that chart series empty.
        if (run is null || !File.Exists(run.File))
        {
            return null;
        }
        try
        {
            return PresentMonCsv.SelectMain(PresentMonCsv.Read(run.File), process).FrameTimesMs;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            return null;
        }
    }

    public static string Pct(double v)
    {
        // Rounds to one decimal before the zero test. 12.34 gives "+12.3%" and -1.26 gives
        // "-1.3%". Both 0.04 and -0.04 round to zero and show "±0.0%", since negative zero equals
        // 0.
        var r = Math.Round(v, 1);
        return r == 0 ? "±0.0%" : r.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// A null kind is shown as a dash, and any kind not listed here is shown as "Unclear".
    /// </summary>
    public static string LimiterText(LimiterKind? k) => k switch
    {
        null => "–",
        LimiterKind.GpuLimited => "GPU-limited",
        LimiterKind.CpuLimited => "CPU-limited",
        LimiterKind.FrameRateCap => "Frame rate cap",
        LimiterKind.Balanced => "Balanced",
        _ => "Unclear"
    };

    /// <summary>
    /// Any verdict not listed, Inconclusive included, reads "Too few runs".
    /// </summary>
    private static string VerdictText(Verdict v) => v switch
    {
        Verdict.Better => "Better",
        Verdict.Worse => "Worse",
        Verdict.NoDifference => "No difference",
        _ => "Too few runs"
    };

    private async Task CreateAsync()
    {
        var tweak = IsManualChange ? null : NewChange;
        // The manual text is passed untrimmed, and only for a manual change. Otherwise the chosen
        // option is the tweak id.
        var created = await Task.Run(() => Service.Create(NewProcess.Trim(), tweak,
            IsManualChange ? NewManual : null, NewRuns, NewDuration, NewWarmup));
        Experiments.Insert(0, new ExperimentItem(created));
        Raise(nameof(HasExperiments));
        // Cleared so a later LoadAsync does not reselect the tweak on the next creation form.
        _pendingTweak = null;
        IsCreating = false;
        // The new item sits at the top, and selecting it through the setter starts the detail
        // refresh.
        Selected = Experiments[0];
        Shell.Report(ActivityLevel.Info, "Experiment created: " + created.Title, new[] { created.NextStep });
    }

    /// <summary>Hotkey that starts the capture on the experiment displayed.</summary>
    public void OnHotkey()
    {
        // CanExecute checks the same conditions as the capture button; when they fail, the hotkey
        // plays an error sound and does nothing else.
        if (CaptureCommand.CanExecute(null))
        {
            CaptureCommand.Execute(null);
        }
        else
        {
            SystemSounds.Hand.Play();
        }
    }

    private async Task CaptureAsync()
    {
        // The experiment is held before any await, so later steps use its id even if the selection
        // changes meanwhile.
        var experiment = Current!;
        IsCapturing = true;
        Raise(nameof(CanCapture));
        // Total time is warm-up plus capture, for example 5 + 60 = 65 s. Every 250 ms the timer
        // shows the seconds left and the elapsed fraction, clamped to 0–1, so after 65 s it stays
        // at 0 s and full until the capture returns.
        var total = experiment.WarmupSeconds + experiment.DurationSeconds;
        var started = DateTime.Now;
        var phase = "";
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            var elapsed = (DateTime.Now - started).TotalSeconds;
            Shell.Progress($"{phase} ({Math.Max(0, total - elapsed):F0} s)", Math.Clamp(elapsed / total, 0, 1));
        };
        // Progress<string> is created on the UI thread and posts each message back to it. The
        // latest message becomes the phase text the timer shows.
        var progress = new Progress<string>(m => { phase = m; CaptureStatus = m; });
        try
        {
            // Sounds mark the start and end of a capture for a player who is in the game.
            SystemSounds.Asterisk.Play();
            timer.Start();
            var run = await Service.CaptureRunAsync(experiment.Id, progress, CancellationToken.None);
            SystemSounds.Exclamation.Play();
            CaptureStatus = $"Run saved: {F(run.Stats.AvgFps, "F1")} FPS average, {F(run.Stats.Low1Average, "F1")} FPS 1% low, {LimiterText(run.Bottleneck?.Primary)}";
            Shell.Report(ActivityLevel.Success, "Run captured", new[] { CaptureStatus });
        }
        finally
        {
            timer.Stop();
            Shell.Progress(null);
            IsCapturing = false;
            await ReloadSelected(experiment.Id);
        }
    }

    private async Task ImportAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PresentMon CSV (*.csv)|*.csv",
            Multiselect = true,
            Title = "Import runs"
        };
        // ShowDialog returns a nullable bool, and only an explicit true continues.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var id = Current!.Id;
        var count = 0;
        foreach (var file in dialog.FileNames)
        {
            // The phase is re-read from the service before each file. Once the experiment has left
            // a capture phase, the remaining files are skipped and not counted.
            var phase = Service.Get(id).Phase;
            if (phase is not (ExperimentPhase.Baseline or ExperimentPhase.AfterChange))
            {
                break;
            }
            await Task.Run(() => Service.ImportRun(id, file));
            count++;
        }
        Shell.Report(ActivityLevel.Success, count == 1 ? "Imported 1 run" : $"Imported {count} runs");
        await ReloadSelected(id);
    }

    private async Task ApplyChangeAsync()
    {
        var experiment = Current!;
        // TweakPending with a tweak id is the only state that enables this command, and that id
        // came from the catalog's options.
        var tweak = App.Host.Catalog.Get(experiment.TweakId!)!;
        // Detection runs only without elevation. When any action needs admin rights, elevation is
        // requested and nothing is applied, so the user starts the apply again afterwards.
        var needsAdmin = !App.Host.Elevated
            && (await Task.Run(() => App.Host.Engine.Detect(tweak)))
                .Actions.Any(a => a.RequiresAdmin);
        if (needsAdmin)
        {
            await Shell.EnsureElevatedAsync();
            return;
        }
        if (!await Shell.ConfirmAsync("Apply " + tweak.Name,
                "The previous state is saved as a snapshot. Then measure again in the same scene.", "Apply", false))
        {
            return;
        }
        await Task.Run(() => Service.ApplyChange(experiment.Id));
        _main.SystemChanged();
        await ReloadSelected(experiment.Id);
        // Read from the service after the reload, so the message reflects whether a restart is now
        // pending.
        var reboot = Service.Get(experiment.Id).RebootPending;
        Shell.Report(ActivityLevel.Success, $"Applied {tweak.Name}",
            reboot ? new[] { "Restart Windows. The experiment continues automatically afterwards." } : null);
    }

    private async Task RevertAsync()
    {
        var experiment = Current!;
        // A manual change cannot be undone here, so the text asks the user to undo it; a tweak
        // goes back through its snapshot.
        if (!await Shell.ConfirmAsync("Revert the change",
                experiment.TweakId is null
                    ? "The experiment is marked as reverted. Undo the manual change yourself."
                    : experiment.Title + " is set back to its original state through snapshot " + experiment.SnapshotId + "."
            , "Revert", true))
        {
            return;
        }
        // Every outcome the service does not count as restored is a problem (a refusal for safety
        // too), so the experiment is reported as reverted only when the service marked it so.
        var problems = (await Task.Run(() => Service.Revert(experiment.Id)))
            .Where(o => o.Kind is not (OutcomeKind.Reverted or OutcomeKind.AlreadyCompliant or OutcomeKind.NothingToUndo))
            .ToList();
        if (problems.Count > 0)
        {
            // Each outcome that is not restored is listed with its kind and message.
            await Shell.InfoAsync("Revert incomplete", "Not every value could be restored.",
                problems.Select(o => $"{o.Kind}: {o.Message}").ToList());
        }
        else
        {
            Shell.Report(ActivityLevel.Success, "Reverted " + experiment.Title);
        }
        // Raised even when some values failed, since others may have changed.
        _main.SystemChanged();
        await ReloadSelected(experiment.Id);
    }

    /// <summary>
    /// Shared by the simple phase commands: the id is captured first, and the action runs on a
    /// worker thread. An exception skips both the report and the reload.
    /// </summary>
    private async Task Do(Action action, string report)
    {
        var id = Current!.Id;
        await Task.Run(action);
        Shell.Report(ActivityLevel.Success, report);
        await ReloadSelected(id);
    }

    /// <summary>
    /// The experiment is re-read from the service and replaces its item at the same index, so the
    /// list keeps its order. When the item is not in the list, it is inserted at the top.
    /// </summary>
    private async Task ReloadSelected(string id)
    {
        var updated = await Task.Run(() => Service.Get(id));
        // FindIndex needs a List, so the collection is copied first.
        var index = Experiments.ToList().FindIndex(x => x.Id == id);
        var item = new ExperimentItem(updated);
        if (index >= 0)
        {
            Experiments[index] = item;
        }
        else
        {
            Experiments.Insert(0, item);
        }
        // Set through the backing field so the setter starts no extra refresh beside the one
        // awaited below.
        _selected = item;
        Raise(nameof(Selected));
        await RefreshDetailAsync();
    }

    private async Task DownloadAsync()
    {
        if (!await Shell.ConfirmAsync(
                "Download PresentMon",
                "Downloads the latest console version of Intel PresentMon (MIT License) from the official GitHub repository GameTechDev/PresentMon. The file is only used if it carries a valid Intel signature.",
                "Download", false, null, App.Host.Paths.Tools))
        {
            return;
        }
        // Download messages appear both in the PresentMon status text and in the shell progress.
        var progress = new Progress<string>(m =>
        {
            PresentMonStatus = m;
            Shell.Progress(m);
        });
        try
        {
            var located = await PresentMonTool.DownloadLatestAsync(App.Host.Paths.Tools, progress, CancellationToken.None);
            Shell.Report(ActivityLevel.Success, "PresentMon installed", new[] { located.Path, "Signed by " + located.Signer });
        }
        finally
        {
            Shell.Progress(null);
        }
        await ReloadAsync();
    }

    private async Task AnalyzeCsvAsync()
    {
        // Only one file is taken, unlike ImportAsync.
        var dialog = new OpenFileDialog { Filter = "PresentMon CSV (*.csv)|*.csv", Title = "Analyze a capture" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        await AnalyzeFileAsync(dialog.FileName);
    }

    /// <summary>Analyses a finished capture without connecting it to an experiment.</summary>
    public async Task AnalyzeFileAsync(string file)
    {
        // No process name is passed here, unlike Frametimes, so SelectMain chooses the main
        // application itself. Parsing, statistics and bottleneck analysis all run off the UI
        // thread.
        var (main, stats, bottleneck) = await Task.Run(() =>
        {
            var m = PresentMonCsv.SelectMain(PresentMonCsv.Read(file));
            var s = FrameStats.Compute(m);
            return (m, s, BottleneckAnalyzer.Analyze(s));
        });
        // The selection is cleared through the backing field, so no experiment refresh runs and
        // overwrites the readouts built below.
        _selected = null;
        Raise(nameof(Selected));
        Readouts.Clear();
        // A single capture has no comparison, so each readout has no delta and an inconclusive
        // verdict.
        Readouts.Add(new Readout("Average", F(stats.AvgFps, "F1"), "fps", null, null, Verdict.Inconclusive));
        Readouts.Add(new Readout("1% low", F(stats.Low1Average, "F1"), "fps", null, null, Verdict.Inconclusive));
        Readouts.Add(new Readout("0.1% low", F(stats.Low01Average, "F1"), "fps", null, null, Verdict.Inconclusive));
        Readouts.Add(new Readout("Frame time P99", F(stats.P99FrameTimeMs, "F2"), "ms", null, null, Verdict.Inconclusive));
        Readouts.Add(new Readout("Stutter", F(stats.StutterTimePercent, "F2"), "%", null, null, Verdict.Inconclusive));
        LastBottleneck = bottleneck;
        // The one capture goes in the variant series, with the baseline series empty.
        FrametimeBaseline = null;
        FrametimeVariant = main.FrameTimesMs;
        // A non-null QuickResult switches from the list view to the analysis view, and
        // RefreshDetailAsync then keeps these readouts and charts.
        QuickResult = Path.GetFileName(file) + " · " + main.Application;
        RaiseDetail();
        Shell.Report(ActivityLevel.Info, "Capture analyzed", new[] { QuickResult }, false);
    }
}
