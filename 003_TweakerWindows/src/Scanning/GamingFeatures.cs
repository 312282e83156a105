namespace Tweaker.Windows.Scanning;

/// <summary>
/// Informasi fitur gaming ringkas.
/// </summary>
public sealed record GamingFeatures
{
    /// <summary>AutoGameModeEnabled; 1 = aktif. Null bila tidak terbaca.</summary>
    public int? AutoGameModeEnabled { get; init; }

    /// <summary>AllowAutoGameMode; 1 = diizinkan. Null bila tidak terbaca.</summary>
    public int? AllowAutoGameMode { get; init; }

    /// <summary>Game DVR diizinkan berjalan. Null bila tidak terbaca.</summary>
    public bool? GameDvr { get; init; }

    /// <summary>Perekaman di background diizinkan.</summary>
    public bool BackgroundRecording { get; init; }

    /// <summary>HwSchMode; null = nilai HAGS tidak ada.</summary>
    public int? HagsSetting { get; init; }

    /// <summary>HAGS didukung; null bila tidak diketahui.</summary>
    public bool? HagsSupported { get; init; }

    /// <summary>HAGS aktif; null bila tidak diketahui.</summary>
    public bool? HagsEnabled { get; init; }

    /// <summary>Nilai DirectXUserGlobalSettings; null bila tidak ada.</summary>
    public string? DirectXUserGlobalSettings { get; init; }

    /// <summary>WindowedOptimizations aktif; null bila tidak terbaca.</summary>
    public bool? WindowedOptimizations { get; init; }
}
