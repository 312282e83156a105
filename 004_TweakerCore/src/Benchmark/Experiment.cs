namespace Tweaker.Core.Benchmark;

/// <summary>One measured run of an experiment.</summary>
public sealed record RunRecord
{
    /// <summary>The PresentMon CSV the run was read from.</summary>
    public required string File { get; init; }
    public required FrameStats Stats { get; init; }
    public TelemetrySummary? Telemetry { get; init; }
    public BottleneckReport? Bottleneck { get; init; }
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;
    /// <summary>Read from a file the user brought rather than captured here.</summary>
    public bool Imported { get; init; }
}

/// <summary>What the statistics say about a change.</summary>
public enum Verdict
{
    Inconclusive,
    Better,
    Worse,
    NoDifference,
}

/// <summary>Baseline (A) against the runs with the change (B) for one metric.</summary>
public sealed record MetricComparison(
    string Metric, double MeanA, double MeanB, double StdDevA, double StdDevB,
    double? DeltaPercent, Verdict Verdict, double? PValue);

public enum ExperimentPhase
{
    Baseline,
    TweakPending,
    AfterChange,
    Decide,
    Cancelled,
}

public enum ExperimentDecision
{
    Pending,
    Kept,
    Reverted,
}

/// <summary>An A/B test: runs without the change, the change, runs with it, a verdict and the
/// user's decision.</summary>
public sealed record Experiment
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    /// <summary>Executable measured, e.g. game.exe.</summary>
    public required string Process { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    /// <summary>Catalogue tweak under test; null for a manual change.</summary>
    public string? TweakId { get; init; }
    public string? ManualChange { get; init; }
    public int RunsPerPhase { get; init; } = 3;
    public int DurationSeconds { get; init; } = 60;
    public int WarmupSeconds { get; init; }
    public IReadOnlyList<RunRecord> Baseline { get; init; } = [];
    public IReadOnlyList<RunRecord> Variant { get; init; } = [];
    public ExperimentPhase Phase { get; init; }
    public ExperimentDecision Decision { get; init; }
    public bool RebootPending { get; init; }
    /// <summary>Snapshot taken when the tweak was applied, used to revert it.</summary>
    public string? SnapshotId { get; init; }
    public string NextStep { get; init; } = "";
    public string? Conclusion { get; init; }
    public IReadOnlyList<string>? Notes { get; init; }
    public IReadOnlyList<MetricComparison>? Comparison { get; init; }
}
