/*
 * Immutable records describing the scanned processor: identity, core and thread counts, hybrid
 * core split, L3 caches and several boolean flags. Only Name and Vendor must be set.
 */
using System.Runtime.Versioning;

namespace Tweaker.Windows.Scanning;

[SupportedOSPlatform("windows")]
public sealed record CacheInfo(int Level, long SizeKb, int LogicalProcessors);

[SupportedOSPlatform("windows")]
public sealed record CpuInfo
{
    public required string Name   { get; init; }
    public required string Vendor { get; init; }

    public int  LogicalProcessors { get; init; }
    public int  Cores             { get; init; }
    public bool Smt               { get; init; }
    public bool Hybrid            { get; init; }
    public int  PerformanceCores  { get; init; }
    public int  EfficiencyCores   { get; init; }
    /// <summary>
    /// Defaults to an empty array, so code can enumerate it without a null check when no caches are
    /// set.
    /// </summary>
    public IReadOnlyList<CacheInfo> L3Caches { get; init; } = Array.Empty<CacheInfo>();

    public bool X3d               { get; init; }
    public bool DualCcdX3d        { get; init; }

    public bool AmdVcacheDriverPresent { get; init; }
}
