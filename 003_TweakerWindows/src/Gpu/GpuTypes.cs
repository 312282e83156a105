namespace Tweaker.Windows.Gpu;

public enum GpuVendor
{
    Unknown,
    Nvidia,
    Amd,
    Intel,
}

/// <summary>One display adapter as Windows enumerates it. VramMb is the dedicated memory the driver reports.</summary>
public sealed record GpuDevice(GpuVendor Vendor, string Name, string? DriverVersion, string PnpDeviceId, long? VramMb = null);

/// <summary>The PCI Express link of a device: generation (1 = 2.5 GT/s … 5 = 32 GT/s) and lane count, now and at most.</summary>
public sealed record PciLink(int? CurrentGen, int? CurrentWidth, int? MaxGen, int? MaxWidth);

/// <summary>One point of a fan curve: temperature in °C, speed in percent.</summary>
public sealed record FanPoint(int Temperature, int Speed);

/// <summary>A driver range (ADLX_IntRange). A struct, so an unsupported fan control can pass <c>default</c>.</summary>
public readonly record struct AdlxRange(int Min, int Max, int Step);

/// <summary>The GPU an ADLX session serves.</summary>
public sealed record AdlxGpu(string Name, long VramMb);

public enum AdlxOpenStatus
{
    Ready,
    /// <summary>amdadlx64.dll is missing: no AMD driver.</summary>
    NotInstalled,
    /// <summary>ADLX runs but lists no AMD GPU.</summary>
    NoSupportedGpu,
    /// <summary>The driver's ADLX is older than this build needs, or lacks its entry points.</summary>
    Outdated,
    /// <summary>ADLX failed to start for another reason; the detail names the code.</summary>
    Failed,
}

/// <summary>The 3D settings an ADLX session reads and changes; Sdk stands for the shader cache reset.</summary>
public enum AdlxFeature
{
    AntiLag,
    Chill,
    Boost,
    EnhancedSync,
    Vsync,
    Frtc,
    Afmf,
    Rsr,
    Sharpening,
    Aa,
    Mlaa,
    Af,
    Tessellation,
    Sdk,
}

/// <summary>The numeric and choice values of those settings, in ADLX's own encodings.</summary>
public enum AdlxValue
{
    ChillMinFps,
    ChillMaxFps,
    BoostMinResolution,
    Vsync,
    FrtcFps,
    AfmfSearchMode,
    AfmfPerformanceMode,
    RsrSharpness,
    SharpeningLevel,
    AaMode,
    AaType,
    AaLevel,
    AfLevel,
    TessellationMode,
    TessellationLevel,
}
