namespace Tweaker.Windows.Scanning;

/// <summary>
/// Rated and configured speeds are in MT/s and null when the firmware reports nothing; comparing
/// them reveals memory running below its profile.
/// </summary>
public sealed record MemoryModule(
    string Slot,          // DeviceLocator, e.g. "DIMM_A1"
    long CapacityMb,
    int? RatedMts,        // SMBIOSMemorySpeed — XMP / EXPO rated
    int? ConfiguredMts,   // ConfiguredClockSpeed — what the firmware actually set
    string Type,
    string PartNumber,
    string Manufacturer);

/// <summary>
/// Every figure is in megabytes, so 16 GB reads 16384.
/// </summary>
public sealed record MemoryInfo
{
    public long TotalMb { get; init; }
    public long AvailableMb { get; init; }
    public long CommitTotalMb { get; init; }
    public long CommitLimitMb { get; init; }
    public long CommitPeakMb { get; init; }    // high-water mark
    public long SystemCacheMb { get; init; }    // file cache footprint
    public long CompressionStoreMb { get; init; } // compressed memory store
    /// <summary>
    /// Defaults to an empty list so readers never meet null when no modules were found.
    /// </summary>
    public IReadOnlyList<MemoryModule> Modules { get; init; } = Array.Empty<MemoryModule>();
    /// <summary>True if any module's ConfiguredMts is meaningfully below its rated speed.</summary>
    public bool BelowRatedSpeed { get; init; }
    /// <summary>Speed parsed from the first module's PartNumber. Null if parsing fails.</summary>
    public int? PartNumberSpeedHint { get; init; }
}
