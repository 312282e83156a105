using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>One vendor's way to read and change a GPU's settings, telemetry and fans.</summary>
public interface IGpuTuningProvider : IDisposable
{
    GpuVendor Vendor { get; }

    /// <summary>Anything but Ready means the provider cannot be used; StateMessage says why.</summary>
    ProviderState State { get; }
    string? StateMessage { get; }
    GpuIdentity Gpu { get; }
    AutoTuningInfo? AutoTuning { get; }
    IReadOnlyList<GpuPresetDefinition> Presets { get; }

    /// <summary>Whether changing the fans needs administrator rights.</summary>
    bool FanControlRequiresAdmin => false;

    IReadOnlyList<GpuSetting> ReadSettings();
    void Apply(string id, string value);
    void RunAction(string id);
    GpuTelemetry ReadTelemetry();
    FanControl ReadFan();
    void ApplyFan(FanMode mode, IReadOnlyList<FanPoint> curve, bool? zeroRpm);

    /// <summary>False when there was nothing to restore.</summary>
    bool RestoreFanAutomatic();

    /// <summary>Null when the vendor cannot tell.</summary>
    HardwareFact? ResizableBar();
}
