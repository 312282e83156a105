using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>Out-of-the-box fan curves, clamped to what the driver accepts.</summary>
public static class FanCurves
{
    /// <summary>Temperature below which the Quiet curve lowers the fan speed.</summary>
    public const int QuietBelowCelsius = 70;

    /// <summary>Five progressive points that CustomStart resamples to the driver's point count.</summary>
    public static readonly IReadOnlyList<FanPoint> Template =
    [
        new(40, 20), new(50, 30), new(60, 45), new(70, 60), new(80, 80),
    ];

    /// <summary>The driver's default curve, else its current one; throws when the driver reports neither.</summary>
    public static IReadOnlyList<FanPoint> Baseline(FanControl fan) =>
        fan.Default is { Count: > 0 } d
            ? d
            : fan.Current.Count > 0 ? fan.Current : throw new GpuTuningException("The driver reported no fan curve.");

    /// <summary>Baseline curve with every point below QuietBelowCelsius at 80 % of its speed, snapped to the driver's range.</summary>
    public static IReadOnlyList<FanPoint> Quiet(FanControl fan) =>
        Baseline(fan).Select(p => p.Temperature < QuietBelowCelsius
            ? p with { Speed = Snap((int)Math.Round(p.Speed * 0.8), fan.SpeedRange) }
            : p).ToList();

    /// <summary>Baseline curve with every point at the highest speed the driver's granularity can reach.</summary>
    public static IReadOnlyList<FanPoint> FullCooling(FanControl fan) =>
        Baseline(fan).Select(p => p with { Speed = SnapDown(fan.SpeedRange.Max, fan.SpeedRange) }).ToList();

    /// <summary>The Custom curve's starting points: the template resampled to the driver's point count and snapped to its ranges.</summary>
    public static IReadOnlyList<FanPoint> CustomStart(FanControl fan)
    {
        // The result always has as many points as the baseline, which Validate requires; an empty
        // baseline has already thrown.
        int n = Baseline(fan).Count;
        var points = new List<FanPoint>();
        for (int i = 0; i < n; i++)
        {
            // Maps point i onto the template's index scale 0..4; with 7 driver points, i = 3 gives
            // x = 2, exactly the (60, 45) point. A single point takes the first template point.
            double x = n == 1 ? 0 : (double)i / (n - 1) * (Template.Count - 1);
            // When x is whole, floor and ceiling pick the same point and the blend reduces to that
            // point.
            var lo = Template[(int)Math.Floor(x)]; var hi = Template[(int)Math.Ceiling(x)];
            // Fractional position between lo and hi; with 3 driver points, i = 1 gives x = 2 and f
            // = 0.
            double f = x - Math.Floor(x);
            points.Add(new FanPoint(
                Snap((int)Math.Round(lo.Temperature + (hi.Temperature - lo.Temperature) * f), fan.TemperatureRange),
                Snap((int)Math.Round(lo.Speed + (hi.Speed - lo.Speed) * f), fan.SpeedRange)));
        }
        return points;
    }

    /// <summary>Driver-range and monotonicity check; null when the curve may be applied.</summary>
    public static string? Validate(IReadOnlyList<FanPoint> points, FanControl fan)
    {
        // Point count must match the baseline exactly, since the driver takes a fixed number of
        // points.
        if (points.Count != Baseline(fan).Count) return $"The driver expects {Baseline(fan).Count} curve points.";
        for (int i = 0; i < points.Count; i++)
        {
            var point = points[i];
            if (point.Temperature < fan.TemperatureRange.Min || point.Temperature > fan.TemperatureRange.Max)
                return $"Point {i + 1}: temperature must be {fan.TemperatureRange.Min}–{fan.TemperatureRange.Max} °C.";
            if (point.Speed < fan.SpeedRange.Min || point.Speed > fan.SpeedRange.Max)
                return $"Point {i + 1}: fan speed must be {fan.SpeedRange.Min}–{fan.SpeedRange.Max} %.";
            // Temperatures must rise strictly while speeds may stay level, so equal temperatures
            // are rejected but a flat speed run passes.
            if (i > 0 && point.Temperature <= points[i - 1].Temperature)
                return $"Point {i + 1}: temperatures must rise from point to point.";
            if (i > 0 && point.Speed < points[i - 1].Speed)
                return $"Point {i + 1}: the fan must not slow down as the temperature rises.";
        }
        return null;
    }

    /// <summary>Snap temperatures and speeds to the driver's granularity and keep them inside the driver's ranges.</summary>
    public static IReadOnlyList<FanPoint> Clamp(IReadOnlyList<FanPoint> points, FanControl fan) =>
        points.Select(p => new FanPoint(
            Snap(p.Temperature, fan.TemperatureRange),
            Snap(p.Speed, fan.SpeedRange))).ToList();

    private static int Snap(int value, AdlxRange range)
    {
        int clamped = Math.Clamp(value, range.Min, range.Max);
        if (range.Step > 1)
        {
            // Rounds to the nearest step counted from Min, not from zero; Min 20, Step 5 and value
            // 33 give 35.
            clamped = range.Min + (int)Math.Round((double)(clamped - range.Min) / range.Step) * range.Step;
            // Rounding up can pass Max when Max is not on the step grid; Min 0, Step 10, Max 95
            // and value 95 give 100, stepped back to 90.
            if (clamped > range.Max) clamped -= range.Step;
        }
        return clamped;
    }

    /// <summary>Clamps to the driver's range and rounds down to its granularity.</summary>
    private static int SnapDown(int value, AdlxRange range) => range.Step <= 1
        ? Math.Clamp(value, range.Min, range.Max)
        : range.Min + (Math.Clamp(value, range.Min, range.Max) - range.Min) / range.Step * range.Step;
}
