namespace Tweaker.Core.Benchmark;

/// <summary>The statistics of one run's frame times. The "low (avg)" values are the frame rate
/// of the mean of the slowest 1 % / 0.1 % frames.</summary>
public sealed record FrameStats
{
    public int FrameCount { get; init; }
    public double AvgFps { get; init; }
    public double Low1Average { get; init; }
    public double Low01Average { get; init; }
    public double P99FrameTimeMs { get; init; }
    /// <summary>Standard deviation over mean of the frame times; near zero when a cap paces every frame.</summary>
    public double FrameTimeVariation { get; init; }
    /// <summary>Share of the time spent in frames longer than twice the median.</summary>
    public double StutterTimePercent { get; init; }
    /// <summary>GPU busy time as a share of the frame time; null when the capture has no GPU column.</summary>
    public double? GpuBusyPercent { get; init; }
    /// <summary>CPU busy time (PresentMon 2.x) as a share of the frame time.</summary>
    public double? CpuBusyPercent { get; init; }

    public static FrameStats Compute(FrameSeries series)
    {
        var ft = series.FrameTimesMs;
        if (ft.Length == 0) return new FrameStats();
        var sorted = ft.Order().ToArray();
        var total = ft.Sum();
        var mean = total / ft.Length;
        var median = Percentile(sorted, 0.5);
        var sd = Math.Sqrt(ft.Sum(x => (x - mean) * (x - mean)) / ft.Length);
        return new FrameStats
        {
            FrameCount = ft.Length,
            AvgFps = 1000 * ft.Length / total,
            Low1Average = 1000 / SlowestMean(sorted, 0.01),
            Low01Average = 1000 / SlowestMean(sorted, 0.001),
            P99FrameTimeMs = Percentile(sorted, 0.99),
            FrameTimeVariation = sd / mean,
            StutterTimePercent = 100 * ft.Where(x => x > 2 * median).Sum() / total,
            GpuBusyPercent = BusyPercent(ft, series.GpuBusyMs),
            CpuBusyPercent = BusyPercent(ft, series.CpuBusyMs),
        };
    }

    /// <summary>Mean of the slowest share of frames, at least one frame.</summary>
    private static double SlowestMean(double[] sorted, double share)
    {
        var n = Math.Max(1, (int)Math.Ceiling(sorted.Length * share));
        return sorted[^n..].Average();
    }

    /// <summary>Linear interpolation between the closest ranks.</summary>
    private static double Percentile(double[] sorted, double p)
    {
        var pos = p * (sorted.Length - 1);
        var lo = (int)Math.Floor(pos);
        var hi = Math.Min(lo + 1, sorted.Length - 1);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
    }

    private static double? BusyPercent(double[] frameTimes, double?[] busy)
    {
        double b = 0, f = 0;
        for (var i = 0; i < frameTimes.Length && i < busy.Length; i++)
        {
            if (busy[i] is not { } v) continue;
            b += v;
            f += frameTimes[i];
        }
        return f > 0 ? 100 * b / f : null;
    }
}
