namespace Tweaker.Core.Benchmark;

/// <summary>One reading of system load. <paramref name="Gpu3D"/> is null when no GPU counter exists.</summary>
public sealed record TelemetrySample(DateTimeOffset At, double CpuTotal, double CpuMaxCore, double? Gpu3D, long TotalMb, long AvailableMb);

/// <summary>The load over a run, as averages of its samples.</summary>
public sealed record TelemetrySummary
{
    public int SampleCount { get; init; }
    /// <summary>Average of the busiest core in each sample: the main thread's limit.</summary>
    public double CpuMaxCoreAverage { get; init; }
    public double? Gpu3DAverage { get; init; }

    public static TelemetrySummary From(IReadOnlyList<TelemetrySample> samples)
    {
        if (samples.Count == 0) return new TelemetrySummary();
        var gpu = samples.Where(s => s.Gpu3D is not null).Select(s => s.Gpu3D!.Value).ToList();
        return new TelemetrySummary
        {
            SampleCount = samples.Count,
            CpuMaxCoreAverage = samples.Average(s => s.CpuMaxCore),
            Gpu3DAverage = gpu.Count > 0 ? gpu.Average() : null,
        };
    }
}
