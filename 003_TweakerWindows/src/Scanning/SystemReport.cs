/*
 * Gathers one scan's results into a single record whose sections must all be set at construction;
 * the timestamp, elevation flag and warnings have defaults.
 */
using System.Runtime.Versioning;

namespace Tweaker.Windows.Scanning;

[SupportedOSPlatform("windows")]
public sealed record SystemReport
{
    /// <summary>
    /// Set to local time with its offset when the instance is created, unless an initializer sets
    /// it.
    /// </summary>
    public DateTimeOffset ScannedAt { get; init; } = DateTimeOffset.Now;
    public bool Elevated { get; init; }
    public required OsInfo Os { get; init; }
    public required CpuInfo Cpu { get; init; }
    public required IReadOnlyList<GpuInfo> Gpus { get; init; }
    public required MemoryInfo Memory { get; init; }
    public required StorageInfo Storage { get; init; }
    public required PowerInfo Power { get; init; }
    public required PagefileInfo Pagefile { get; init; }
    public required GamingFeatures Gaming { get; init; }
    public required SecurityInfo Security { get; init; }
    public required LegacyTweakState Legacy { get; init; }
    public required InstalledApps Apps { get; init; }
    /// <summary>
    /// This list stays mutable despite init-only properties, so warnings can be appended after
    /// construction.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
}
