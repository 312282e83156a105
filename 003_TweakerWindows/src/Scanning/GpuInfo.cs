namespace Tweaker.Windows.Scanning;

/// <summary>
/// Immutable scan result for one graphics adapter; "required" forces callers to set Name and Vendor
/// when constructing it.
/// </summary>
public sealed record GpuInfo
{
    /// <summary>Raw device name, e.g. "NVIDIA GeForce RTX 4090".</summary>
    public required string Name { get; init; }
    public required string Vendor { get; init; }
    /// <summary>Driver version string (e.g. "32.0.15.6077"); null when unknown.</summary>
    public string? DriverVersion { get; init; }
    public string? DriverDate { get; init; }
    /// <summary>
    /// Null means the size could not be read, which is distinct from zero.
    /// </summary>
    public long? VramMb { get; init; }
    public bool Discrete { get; init; }
    /// <summary>
    /// NVIDIA RTX 50 series = 50, 40 = 40, etc. Null on non-NVIDIA.
    /// </summary>
    public int? NvidiaRtxSeries { get; init; }
}
