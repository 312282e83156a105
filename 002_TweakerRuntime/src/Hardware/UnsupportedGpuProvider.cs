using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>
/// A GPU this build knows nothing concrete about: Intel, another vendor, or
/// no GPU at all. Returns identity when there is a GPU to name, and reports
/// tuning as unavailable rather than guessing.
/// </summary>
public sealed class UnsupportedGpuProvider(GpuDevice? device) : IGpuTuningProvider
{
    /// <summary>
    /// An Intel or other known vendor is still named here even though it cannot be tuned.
    /// </summary>
    public GpuVendor Vendor => device?.Vendor ?? GpuVendor.Unknown;

    public ProviderState State => ProviderState.NoSupportedGpu;

    public string? StateMessage => device?.Vendor == GpuVendor.Intel
        ? "Intel graphics are not supported for tuning yet. MITAREL Tweaker tunes NVIDIA and AMD graphics cards."
        : "No supported NVIDIA or AMD graphics card was found.";

    public GpuIdentity Gpu => new(Vendor, device?.Name ?? "Unknown GPU", device?.DriverVersion, device?.PnpDeviceId);

    public IReadOnlyList<GpuSetting> ReadSettings() => [];

    /// <summary>
    /// StateMessage is never null here, because both of its branches return text.
    /// </summary>
    public void Apply(string id, string value) => throw new GpuTuningException(StateMessage!);

    public void RunAction(string id) => throw new GpuTuningException(StateMessage!);

    public IReadOnlyList<GpuPresetDefinition> Presets { get; } = [];

    /// <summary>
    /// Every telemetry field is null, so each sensor shows as unavailable rather than as zero.
    /// </summary>
    public GpuTelemetry ReadTelemetry() => new(null, null, null, null, null, null, null, null, null, null, null, null, null);

    public FanControl ReadFan() =>
        FanControl.None("Fan control is managed by your system manufacturer.");

    public void ApplyFan(FanMode mode, IReadOnlyList<FanPoint> curve, bool? zeroRpm) => throw new GpuTuningException(StateMessage!);

    /// <summary>
    /// False tells the caller nothing was restored, rather than throwing like ApplyFan.
    /// </summary>
    public bool RestoreFanAutomatic() => false;

    public AutoTuningInfo? AutoTuning => null;

    public HardwareFact? ResizableBar() => null;

    public void Dispose()
    {
    }
}
