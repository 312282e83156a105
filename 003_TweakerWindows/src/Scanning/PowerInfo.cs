using System;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Informasi power ringkas.
/// </summary>
public sealed record PowerInfo
{
    /// <summary>GUID active power scheme.</summary>
    public Guid ActiveScheme { get; init; }

    /// <summary>Nama active power scheme; null bila tak terbaca.</summary>
    public string? ActiveSchemeName { get; init; }

    /// <summary>CPMINCORES untuk plugged-in (AC); null kalau tidak terbaca.</summary>
    public uint? CpMinCoresAc { get; init; }

    /// <summary>CPMINCORES untuk on-battery (DC); null kalau tidak terbaca.</summary>
    public uint? CpMinCoresDc { get; init; }

    /// <summary>Skema High Performance tersedia.</summary>
    public bool HighPerformanceAvailable { get; init; }

    /// <summary>Ada battery di sistem; false pada desktop.</summary>
    public bool HasBattery { get; init; }

    /// <summary>Sistem sedang berjalan dari baterai.</summary>
    public bool OnBattery { get; init; }
}
