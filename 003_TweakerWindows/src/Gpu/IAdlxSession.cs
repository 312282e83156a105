namespace Tweaker.Windows.Gpu;

/// <summary>
/// An open ADLX session on one AMD GPU. Failed driver calls throw <see cref="AdlxException"/>; the
/// caller serialises calls.
/// </summary>
public interface IAdlxSession : IDisposable
{
    AdlxGpu Gpu { get; }

    bool IsSupported(AdlxFeature feature);

    /// <summary>Whether the interface carrying the value exists in this driver (AFMF modes need a newer one).</summary>
    bool IsValueSupported(AdlxValue value);

    bool GetEnabled(AdlxFeature feature);

    void SetEnabled(AdlxFeature feature, bool enabled);

    int GetValue(AdlxValue value);

    void SetValue(AdlxValue value, int number);

    /// <summary>The driver's range for a numeric value; null for a choice.</summary>
    AdlxRange? GetRange(AdlxValue value);

    void ResetShaderCache();

    AdlxMetrics ReadMetrics();

    /// <summary>Null when the GPU offers no manual fan tuning.</summary>
    AdlxFanState? GetFan();

    /// <summary>−1 when the driver accepts the curve, otherwise the index of the first point it rejects.</summary>
    int ValidateFanCurve(IReadOnlyList<FanPoint> points);

    void SetFanCurve(IReadOnlyList<FanPoint> points);

    void SetZeroRpm(bool enabled);

    /// <summary>Null when the driver does not report Smart Access Memory for this GPU.</summary>
    bool? SmartAccessMemoryEnabled();
}
