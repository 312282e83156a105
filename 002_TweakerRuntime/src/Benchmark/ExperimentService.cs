/*
 * Drives an A/B measurement through fixed phases. Baseline collects runs until RunsPerPhase is
 * reached, TweakPending waits for the change, AfterChange collects variant runs, and Decide holds
 * the comparison until the user keeps or reverts. Each step loads the experiment from the host
 * store, checks its phase and decision, and writes a changed copy back through Update under one
 * lock. Save recomputes the NextStep text on every write. Catalogue tweaks are applied by the
 * engine with a snapshot, and Revert undoes that snapshot.
 */
using System.Text.Json;
using Tweaker.Core;
using Tweaker.Core.Benchmark;
using Tweaker.Core.Engine;
using Tweaker.Core.Safety;

namespace Tweaker.Runtime.Benchmark;

/// <summary>
/// Runs A/B experiments: runs without the change, the change (a catalogue tweak applied through the
/// engine with a snapshot, or a manual change the user confirms), runs with it, the statistics, and
/// the decision to keep or revert.
/// </summary>
/// <param name="providerFactory">The capture provider for the next run; null when capturing is unavailable.</param>
public sealed class ExperimentService(TweakerHost host, Func<ICaptureProvider?> providerFactory)
{
    /// <summary>
    /// Serializes the read-modify-write in Update, so two concurrent changes through this instance
    /// cannot overwrite each other.
    /// </summary>
    private readonly Lock _gate = new();

    public Experiment Create(string process, string? tweakId, string? manualChange, int runs, int durationSeconds, int warmupSeconds)
    {
        if (!CaptureRequest.IsValidProcessName(process))
            throw new ArgumentException($"'{process}' is not a valid executable name (for example game.exe).", nameof(process));
        // The change label is the catalogue tweak's name when an id is given, otherwise the
        // trimmed manual text; an unknown id or a blank manual text throws.
        var change = tweakId is not null
            ? (host.Catalog.Find(tweakId) ?? throw new ArgumentException($"Unknown tweak {tweakId}.", nameof(tweakId))).Name
            : !string.IsNullOrWhiteSpace(manualChange) ? manualChange.Trim()
            : throw new ArgumentException("Name the change to test.", nameof(manualChange));
        var experiment = new Experiment
        {
            Id = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}",
            Title = $"{change} · {process}",
            Process = process,
            TweakId = tweakId,
            ManualChange = tweakId is null ? change : null,
            RunsPerPhase = runs,
            DurationSeconds = durationSeconds,
            WarmupSeconds = warmupSeconds,
        };
        Save(experiment);
        host.Journal.Append(new JournalEntry { Operation = "experiment-new", TweakId = tweakId, Message = experiment.Title });
        // Reads back the stored copy, which carries the NextStep text that Save added.
        return Get(experiment.Id);
    }

    public Experiment Get(string id) =>
        host.Experiments.Get(id) ?? throw new InvalidOperationException($"Experiment {id} was not found.");

    /// <summary>Captures one run of the experiment's process and adds it to the current phase.</summary>
    public async Task<RunRecord> CaptureRunAsync(string id, IProgress<string> progress, CancellationToken ct)
    {
        var e = Get(id);
        // Side throws when a restart is pending or the phase is not a measuring phase, before any
        // capture starts.
        var (side, count) = Side(e);
        var provider = providerFactory()
            ?? throw new InvalidOperationException("Capturing needs Intel PresentMon. Download it on this page or import CSV files instead.");
        // Side, next run number and time, so the third baseline run is named baseline-3- followed
        // by the time and .csv.
        var file = Path.Combine(Folder(id), $"{side}-{count + 1}-{DateTime.Now:HHmmss}.csv");
        var result = await provider.CaptureAsync(new CaptureRequest(e.Process, e.DurationSeconds, file, e.WarmupSeconds), progress, ct);
        // AddRun reloads the experiment and files the run by the phase it has at that moment.
        return AddRun(id, result.ToRun());
    }

    /// <summary>Adds a PresentMon CSV recorded elsewhere as a run of the current phase. The file is copied into the experiment.</summary>
    public RunRecord ImportRun(string id, string csvFile)
    {
        var e = Get(id);
        var (side, count) = Side(e);
        var copy = Path.Combine(Folder(id), $"{side}-{count + 1}-imported-{Path.GetFileName(csvFile)}");
        // An existing copy with the same name is replaced.
        File.Copy(csvFile, copy, overwrite: true);
        // A capture made by this app leaves its telemetry beside the CSV; it feeds the bottleneck analysis.
        var telemetryFile = Path.ChangeExtension(csvFile, ".telemetry.json");
        // Without a telemetry file next to the CSV, the analysis gets null samples.
        var samples = File.Exists(telemetryFile)
            ? JsonSerializer.Deserialize<List<TelemetrySample>>(File.ReadAllText(telemetryFile), Json.Options)
            : null;
        // Imported marks a run that was not captured by this service.
        return AddRun(id, CaptureAnalysis.Analyze(copy, e.Process, samples).ToRun() with { Imported = true });
    }

    /// <summary>Applies the tweak under test through the engine; its snapshot is what Revert undoes.</summary>
    public void ApplyChange(string id)
    {
        // Valid only in TweakPending with no decision; a manual experiment throws here and goes
        // through ConfirmManualChange.
        var e = Require(id, ExperimentPhase.TweakPending);
        var tweak = host.Catalog.Find(e.TweakId ?? throw new InvalidOperationException("This experiment tests a manual change; confirm it once it is made."))
            ?? throw new InvalidOperationException($"Tweak {e.TweakId} is not in the catalogue.");
        // AllowExperimental lets experimental tweaks run here, and the label ties the snapshot to
        // this experiment.
        var (snapshot, outcomes) = host.Engine.Apply([tweak], host.Facts, new ApplyOptions { Label = "Experiment: " + e.Title, AllowExperimental = true });
        // One tweak goes in, so Single expects exactly one outcome.
        var outcome = outcomes.Single();
        // Applied, PendingRestart and AlreadyCompliant move on; any other outcome throws and the
        // phase stays TweakPending.
        if (outcome.Kind is not (OutcomeKind.Applied or OutcomeKind.PendingRestart or OutcomeKind.AlreadyCompliant))
            throw new InvalidOperationException($"{tweak.Name} was not applied ({outcome.Kind}): {outcome.Message}");
        // SnapshotId may be null, and Revert then undoes nothing. A pending restart blocks
        // measuring until ConfirmReboot, and an already compliant tweak adds a note about the
        // baseline.
        Update(id, x => x with
        {
            Phase = ExperimentPhase.AfterChange,
            SnapshotId = snapshot?.Id,
            RebootPending = outcome.Kind == OutcomeKind.PendingRestart,
            Notes = outcome.Kind == OutcomeKind.AlreadyCompliant
                ? [.. x.Notes ?? [], $"{tweak.Name} was already in place before the experiment, so nothing was changed."]
                : x.Notes,
        });
    }

    public void ConfirmManualChange(string id)
    {
        var e = Require(id, ExperimentPhase.TweakPending);
        // Tweak experiments must go through ApplyChange, so that a snapshot exists.
        if (e.TweakId is not null) throw new InvalidOperationException("Apply the tweak instead; it is changed through a snapshot.");
        Update(id, x => x with { Phase = ExperimentPhase.AfterChange });
    }

    public void ConfirmReboot(string id)
    {
        // Clears the restart flag, so Side allows the after-change runs again.
        Require(id, ExperimentPhase.AfterChange);
        Update(id, x => x with { RebootPending = false });
    }

    /// <summary>Compares the runs before and after the change and states the result.</summary>
    public void Finish(string id)
    {
        var e = Require(id, ExperimentPhase.AfterChange);
        // Finish is accepted in AfterChange at any run count; the comparison uses whatever
        // baseline and variant runs exist.
        var comparison = ExperimentStatistics.Compare(e.Baseline, e.Variant);
        Update(id, x => x with { Phase = ExperimentPhase.Decide, Comparison = comparison, Conclusion = Conclude(comparison) });
    }

    public void Keep(string id)
    {
        Require(id, ExperimentPhase.Decide);
        Update(id, x => x with { Decision = ExperimentDecision.Kept });
    }

    /// <summary>
    /// Undoes the tweak through its snapshot and ends the experiment as reverted. When some value
    /// could not be put back, the experiment stays undecided and the outcomes say why.
    /// </summary>
    public IReadOnlyList<TweakOutcome> Revert(string id)
    {
        var e = Get(id);
        // Allowed after the change and while deciding, but not once the experiment is kept or
        // reverted.
        if (e.Phase is not (ExperimentPhase.AfterChange or ExperimentPhase.Decide) || e.Decision != ExperimentDecision.Pending)
            throw new InvalidOperationException("There is no change to revert in this experiment.");
        // Without a snapshot the outcome list is empty, and All over an empty list is true, so the
        // experiment is marked reverted at once.
        IReadOnlyList<TweakOutcome> outcomes = e.SnapshotId is { } snapshot ? host.Engine.UndoSnapshot(snapshot) : [];
        // Any other outcome leaves phase and decision unchanged, and the returned outcomes explain
        // it.
        if (outcomes.All(o => o.Kind is OutcomeKind.Reverted or OutcomeKind.AlreadyCompliant or OutcomeKind.NothingToUndo))
            Update(id, x => x with { Phase = ExperimentPhase.Decide, Decision = ExperimentDecision.Reverted, RebootPending = false });
        return outcomes;
    }

    /// <summary>
    /// Runs in AfterChange go to Variant with no upper limit; in any other phase they go to
    /// Baseline. Example: with RunsPerPhase 3 and 2 baseline runs, the third run moves the phase to
    /// TweakPending.
    /// </summary>
    private RunRecord AddRun(string id, RunRecord run)
    {
        Update(id, x =>
        {
            if (x.Phase == ExperimentPhase.AfterChange) return x with { Variant = [.. x.Variant, run] };
            var baseline = x with { Baseline = [.. x.Baseline, run] };
            // Enough baseline runs: the change is next.
            return baseline.Baseline.Count >= x.RunsPerPhase ? baseline with { Phase = ExperimentPhase.TweakPending } : baseline;
        });
        return run;
    }

    /// <summary>
    /// The restart check comes first, so it applies in every phase. Count is the number of runs
    /// already taken and numbers the next file.
    /// </summary>
    private static (string Side, int Count) Side(Experiment e) => e.Phase switch
    {
        _ when e.RebootPending => throw new InvalidOperationException("Restart Windows and confirm the restart before measuring again."),
        ExperimentPhase.Baseline => ("baseline", e.Baseline.Count),
        ExperimentPhase.AfterChange => ("after", e.Variant.Count),
        _ => throw new InvalidOperationException("This experiment is not measuring right now."),
    };

    private Experiment Require(string id, ExperimentPhase phase)
    {
        var e = Get(id);
        // Needs both the exact phase and an undecided experiment.
        return e.Phase == phase && e.Decision == ExperimentDecision.Pending ? e
            : throw new InvalidOperationException($"The experiment is at {e.Phase}, not {phase}.");
    }

    private void Update(string id, Func<Experiment, Experiment> change)
    {
        // Get, change and Save run under the gate, so two updates cannot interleave.
        using (_gate.EnterScope()) Save(change(Get(id)));
    }

    /// <summary>
    /// Every stored copy gets its NextStep text recomputed from its new state.
    /// </summary>
    private void Save(Experiment e) => host.Experiments.Save(e with { NextStep = NextStep(e) });

    private string Folder(string id)
    {
        var dir = Path.Combine(host.Paths.Experiments, id);
        // Creates the folder on demand; nothing changes if it already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string NextStep(Experiment e) => (e.Phase, e.Decision) switch
    {
        (ExperimentPhase.Baseline, _) => $"Measure the baseline: {Math.Max(1, e.RunsPerPhase - e.Baseline.Count)} more run(s) of {e.Process} without the change, in the same scene each time.",
        (ExperimentPhase.TweakPending, _) => e.TweakId is null
            ? $"Make the change ({e.ManualChange}), then confirm it."
            : "Apply the change; the previous state is saved as a snapshot.",
        (ExperimentPhase.AfterChange, _) when e.RebootPending => "Restart Windows, then confirm the restart.",
        (ExperimentPhase.AfterChange, _) when e.Variant.Count < e.RunsPerPhase =>
            $"Measure again: {e.RunsPerPhase - e.Variant.Count} more run(s) in the same scene.",
        (ExperimentPhase.AfterChange, _) => "Evaluate the experiment.",
        (ExperimentPhase.Decide, ExperimentDecision.Pending) => "Keep the change or revert it.",
        (ExperimentPhase.Decide, ExperimentDecision.Kept) => "Done: the change is kept.",
        (ExperimentPhase.Decide, _) => "Done: the change is reverted.",
        _ => "Nothing left to do.",
    };

    private static string Conclude(IReadOnlyList<MetricComparison> comparison)
    {
        // Joins the metrics with the given verdict, with the signed change to one decimal when
        // known; a delta of 4.2 shows as the metric name and +4.2%.
        string List(Verdict v) => string.Join(", ", comparison.Where(c => c.Verdict == v)
            .Select(c => c.DeltaPercent is { } d ? $"{c.Metric} {d:+0.0;-0.0}%" : c.Metric));
        var better = comparison.Any(c => c.Verdict == Verdict.Better);
        var worse = comparison.Any(c => c.Verdict == Verdict.Worse);
        // Better counts only without any Worse, and both together give a mixed result. With
        // neither, a list that is all NoDifference (an empty list included) says no difference;
        // anything else asks for more runs.
        return (better, worse) switch
        {
            (true, false) => $"The change helps: {List(Verdict.Better)}.",
            (false, true) => $"The change hurts: {List(Verdict.Worse)}. Revert it.",
            (true, true) => $"Mixed result: better {List(Verdict.Better)}; worse {List(Verdict.Worse)}.",
            _ when comparison.All(c => c.Verdict == Verdict.NoDifference) => "No measurable difference; keeping the change gains nothing.",
            _ => "Not enough evidence: the runs vary too much. Measure more runs per phase in the same scene.",
        };
    }
}
