namespace Tweaker.Core.Benchmark;

/// <summary>
/// Compares the baseline runs with the runs after the change, metric by metric: means, sample
/// standard deviations and Welch's t-test. A difference counts when it is significant (p &lt; 0.05)
/// and large enough to matter (1 % of the baseline, 0.1 points for stutter time); a smaller one
/// is no difference, a larger one that is not significant needs more runs.
/// </summary>
public static class ExperimentStatistics
{
    private const double Significance = 0.05;
    private const double MinRelativeChange = 1, MinStutterChange = 0.1;

    public static IReadOnlyList<MetricComparison> Compare(IReadOnlyList<RunRecord> baseline, IReadOnlyList<RunRecord> variant) =>
    [
        Compare("Avg FPS", baseline, variant, s => s.AvgFps, lowerIsBetter: false),
        Compare("1% low (avg)", baseline, variant, s => s.Low1Average, lowerIsBetter: false),
        Compare("0.1% low (avg)", baseline, variant, s => s.Low01Average, lowerIsBetter: false),
        Compare("Stutter time %", baseline, variant, s => s.StutterTimePercent, lowerIsBetter: true),
    ];

    private static MetricComparison Compare(string metric, IReadOnlyList<RunRecord> baseline, IReadOnlyList<RunRecord> variant,
        Func<FrameStats, double> select, bool lowerIsBetter)
    {
        var a = baseline.Select(r => select(r.Stats)).ToArray();
        var b = variant.Select(r => select(r.Stats)).ToArray();
        var (meanA, sdA) = MeanSd(a);
        var (meanB, sdB) = MeanSd(b);
        double? delta = meanA == 0 ? null : 100 * (meanB - meanA) / meanA;
        if (a.Length < 2 || b.Length < 2)
            return new MetricComparison(metric, meanA, meanB, sdA, sdB, delta, Verdict.Inconclusive, null);

        var p = WelchP(meanA, sdA * sdA, a.Length, meanB, sdB * sdB, b.Length);
        var matters = lowerIsBetter
            ? Math.Abs(meanB - meanA) >= MinStutterChange
            : delta is { } d ? Math.Abs(d) >= MinRelativeChange : meanB != meanA;
        var verdict = !matters ? Verdict.NoDifference
            : p >= Significance ? Verdict.Inconclusive
            : (meanB > meanA) != lowerIsBetter ? Verdict.Better : Verdict.Worse;
        return new MetricComparison(metric, meanA, meanB, sdA, sdB, delta, verdict, p);
    }

    private static (double Mean, double Sd) MeanSd(double[] x)
    {
        if (x.Length == 0) return (0, 0);
        var mean = x.Average();
        return (mean, x.Length < 2 ? 0 : Math.Sqrt(x.Sum(v => (v - mean) * (v - mean)) / (x.Length - 1)));
    }

    /// <summary>Two-sided p-value of Welch's t-test.</summary>
    private static double WelchP(double meanA, double varA, int nA, double meanB, double varB, int nB)
    {
        double qa = varA / nA, qb = varB / nB, se2 = qa + qb;
        if (se2 == 0) return meanA == meanB ? 1 : 0;
        var t = (meanB - meanA) / Math.Sqrt(se2);
        var df = se2 * se2 / (qa * qa / (nA - 1) + qb * qb / (nB - 1));
        return RegularizedBeta(df / (df + t * t), df / 2, 0.5);
    }

    /// <summary>I_x(a, b) by its continued fraction (Lentz).</summary>
    private static double RegularizedBeta(double x, double a, double b)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        if (x > (a + 1) / (a + b + 2)) return 1 - RegularizedBeta(1 - x, b, a);
        var front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x)) / a;
        const double tiny = 1e-300;
        double c = 1, d = 1 - (a + b) * x / (a + 1);
        d = 1 / (Math.Abs(d) < tiny ? tiny : d);
        var f = d;
        for (var m = 1; m <= 300; m++)
        {
            for (var step = 0; step < 2; step++)
            {
                var num = step == 0
                    ? m * (b - m) * x / ((a + 2 * m - 1) * (a + 2 * m))
                    : -(a + m) * (a + b + m) * x / ((a + 2 * m) * (a + 2 * m + 1));
                d = 1 + num * d;
                d = 1 / (Math.Abs(d) < tiny ? tiny : d);
                c = 1 + num / c;
                if (Math.Abs(c) < tiny) c = tiny;
                f *= c * d;
                if (step == 1 && Math.Abs(c * d - 1) < 1e-12) return front * f;
            }
        }
        return front * f;
    }

    /// <summary>Lanczos approximation (g = 7, n = 9).</summary>
    private static double LogGamma(double x)
    {
        ReadOnlySpan<double> g =
        [
            0.99999999999980993, 676.5203681218851, -1259.1392167224028, 771.32342877765313, -176.61502916214059,
            12.507343278686905, -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7,
        ];
        if (x < 0.5) return Math.Log(Math.PI / Math.Sin(Math.PI * x)) - LogGamma(1 - x);
        x -= 1;
        var sum = g[0];
        for (var i = 1; i < 9; i++) sum += g[i] / (x + i);
        var t = x + 7.5;
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(sum);
    }
}
