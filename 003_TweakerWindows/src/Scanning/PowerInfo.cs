using System;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Power settings in brief.
/// </summary>
public sealed record PowerInfo
{
    /// <summary>GUID of the active power scheme.</summary>
    public Guid ActiveScheme { get; init; }

    /// <summary>Name of the active power scheme; null when it cannot be read.</summary>
    public string? ActiveSchemeName { get; init; }

    /// <summary>CPMINCORES when plugged in (AC); null when it cannot be read.</summary>
    public uint? CpMinCoresAc { get; init; }

    /// <summary>CPMINCORES on battery (DC); null when it cannot be read.</summary>
    public uint? CpMinCoresDc { get; init; }

    /// <summary>The High Performance scheme is available.</summary>
    public bool HighPerformanceAvailable { get; init; }

    /// <summary>The system has a battery; false on a desktop.</summary>
    public bool HasBattery { get; init; }

    /// <summary>The system is running on battery.</summary>
    public bool OnBattery { get; init; }
}
