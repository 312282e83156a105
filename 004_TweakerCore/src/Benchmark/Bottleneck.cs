using System.Globalization;

namespace Tweaker.Core.Benchmark;

/// <summary>What sets the frame rate of a run.</summary>
public enum LimiterKind
{
    Unclear,
    GpuLimited,
    CpuLimited,
    FrameRateCap,
    Balanced,
}

public sealed record BottleneckReport
{
    public LimiterKind Primary { get; init; }
    public string Summary { get; init; } = "";
    /// <summary>The measurements the verdict rests on, one short line each.</summary>
    public IReadOnlyList<string> Evidence { get; init; } = [];
}

/// <summary>Decides from the frame statistics and, when sampled, the system load, whether the GPU,
/// the CPU or a frame cap limits the run.</summary>
public static class BottleneckAnalyzer
{
    private const int MinFrames = 60;
    private const double GpuBusySaturated = 90, Gpu3DSaturated = 95, CpuBusySaturated = 90, CoreSaturated = 85;
    /// <summary>Frame times this steady only come from a limiter pacing the frames.</summary>
    private const double PacedVariation = 0.05;

    public static BottleneckReport Analyze(FrameStats stats, TelemetrySummary? telemetry = null)
    {
        if (stats.FrameCount < MinFrames)
            return new BottleneckReport { Summary = $"Too few frames ({stats.FrameCount}) to judge." };

        var evidence = new List<string>();
        void Note(string label, double value) => evidence.Add(string.Create(CultureInfo.InvariantCulture, $"{label} {value:F0}%"));
        var tel = telemetry is { SampleCount: > 0 } ? telemetry : null;

        bool gpu = false, cpu = false;
        if (stats.GpuBusyPercent is { } gb) { Note("GPU busy per frame", gb); gpu |= gb >= GpuBusySaturated; }
        if (tel?.Gpu3DAverage is { } g3) { Note("GPU 3D load", g3); gpu |= g3 >= Gpu3DSaturated; }
        if (stats.CpuBusyPercent is { } cb) { Note("CPU busy per frame", cb); cpu |= cb >= CpuBusySaturated; }
        if (tel is not null) { Note("busiest core", tel.CpuMaxCoreAverage); cpu |= tel.CpuMaxCoreAverage >= CoreSaturated; }
        var paced = stats.FrameTimeVariation < PacedVariation;
        if (paced) Note("frame time variation", 100 * stats.FrameTimeVariation);

        var (kind, summary) = (gpu, cpu) switch
        {
            (true, false) => (LimiterKind.GpuLimited, "The GPU is busy for nearly the whole frame: it sets the frame rate."),
            (false, true) => (LimiterKind.CpuLimited, "The CPU is at its limit while the GPU waits: the processor sets the frame rate."),
            (true, true) => (LimiterKind.Balanced, "CPU and GPU are both at their limit."),
            _ when paced => (LimiterKind.FrameRateCap, "Frame times are held steady while neither CPU nor GPU is at its limit: a frame cap or V-Sync sets the frame rate."),
            _ => (LimiterKind.Unclear, "No component is at its limit."),
        };
        return new BottleneckReport { Primary = kind, Summary = summary, Evidence = evidence };
    }
}
