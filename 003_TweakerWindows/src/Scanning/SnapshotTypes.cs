/*
 * Two immutable records hold a scan snapshot: a set of settings values, most of which are nullable
 * and so may be absent, plus flags and a path for detected apps.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace Tweaker.Windows.Scanning;

public sealed record LegacyTweakState
{
    public int? SystemResponsiveness { get; init; }
    public uint? NetworkThrottlingIndex { get; init; }
    public int? GamesGpuPriority { get; init; }
    public string? GamesSfioPriority { get; init; }
    public int? Win32PrioritySeparation { get; init; }
    public int? GlobalTimerResolutionRequests { get; init; }
    public long QpcFrequency { get; init; }
    /// <summary>
    /// Must be assigned in the initializer, because the null-forgiving default leaves it null
    /// otherwise.
    /// </summary>
    public IReadOnlyDictionary<string, string> BcdTimerOptions { get; init; } = null!;
}

public sealed record InstalledApps(bool Edge, bool Chrome, bool Discord, bool Steam, string SteamPath);
