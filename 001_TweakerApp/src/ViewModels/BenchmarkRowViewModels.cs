using System.Globalization;

using Tweaker.App.Controls;
using Tweaker.Core.Benchmark;

namespace Tweaker.App.ViewModels;

/// <summary>One measured run in the results table.</summary>
public sealed record RunRow(string Label, string AvgFps, string Low1, string Low01, string Stutter, string Limiter, string Source, bool IsVariant);

/// <summary>
/// One labelled reading, carrying its verdict so the only colour is status colour.
/// </summary>
public sealed record Readout(string Label, string Value, string Unit, string Before, string Delta, Verdict Verdict);

/// <summary>One metric in the comparison. <c>VerdictText</c> names the verdict in words beside the
/// coloured mark.</summary>
public sealed record ComparisonRow(string Metric, string A, string B, string Sigma, string Delta, Verdict Verdict, string VerdictText, string P);

/// <summary>One line in the Tune run log.</summary>
public sealed record PhaseStep(int Number, string Label, string State)
{
    /// <summary>
    /// State is compared as plain text, so any value other than "done" or "current" counts as
    /// neither.
    /// </summary>
    public bool Done => State == "done";
    public bool Current => State == "current";
}

/// <summary>One row in the experiment history list. <c>Meta</c> is composed from the process and the
/// creation date.</summary>
public sealed class ExperimentItem(Experiment e)
{
    public Experiment Experiment { get; } = e;

    public string Id => Experiment.Id;

    public string Title => Experiment.Title;

    public string Process => Experiment.Process;

    /// <summary>
    /// Converted to local time before formatting so the day shown matches the user's calendar;
    /// invariant culture keeps the month abbreviation in English.
    /// </summary>
    public string Meta => Experiment.Process + " · " + Experiment.CreatedAt.ToLocalTime().ToString("MMM d", CultureInfo.InvariantCulture);

    /// <summary>
    /// Expected total counts both phases, e.g. five runs per phase with three baseline and two
    /// variant runs reads "5 of 10 runs".
    /// </summary>
    public string Runs => $"{Experiment.Baseline.Count + Experiment.Variant.Count} of {Experiment.RunsPerPhase * 2} runs";

    public string PhaseText => Experiment.Phase switch
    {
        ExperimentPhase.Baseline => "Measuring baseline",
        ExperimentPhase.TweakPending => "Waiting for the change",
        ExperimentPhase.AfterChange => "Measuring again",
        ExperimentPhase.Decide => Experiment.Decision == ExperimentDecision.Kept ? "Kept" :
                                   Experiment.Decision == ExperimentDecision.Reverted ? "Reverted" :
                                   "Result ready",
        _ => "Cancelled",
    };

    public StatusKind PhaseKind => Experiment.Phase switch
    {
        ExperimentPhase.Decide => Experiment.Decision == default(ExperimentDecision)
            ? StatusKind.Signal : StatusKind.Off,
        ExperimentPhase.Cancelled => StatusKind.Off,
        _ => StatusKind.Signal,
    };
}
