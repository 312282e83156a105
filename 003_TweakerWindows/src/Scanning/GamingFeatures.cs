namespace Tweaker.Windows.Scanning;

/// <summary>
/// Gaming features in brief.
/// </summary>
public sealed record GamingFeatures
{
    /// <summary>AutoGameModeEnabled; 1 = on. Null when it cannot be read.</summary>
    public int? AutoGameModeEnabled { get; init; }

    /// <summary>AllowAutoGameMode; 1 = allowed. Null when it cannot be read.</summary>
    public int? AllowAutoGameMode { get; init; }

    /// <summary>Game DVR is allowed to run. Null when it cannot be read.</summary>
    public bool? GameDvr { get; init; }

    /// <summary>Background recording is allowed.</summary>
    public bool BackgroundRecording { get; init; }

    /// <summary>HwSchMode; null = the HAGS value is absent.</summary>
    public int? HagsSetting { get; init; }

    /// <summary>HAGS is supported; null when unknown.</summary>
    public bool? HagsSupported { get; init; }

    /// <summary>HAGS is on; null when unknown.</summary>
    public bool? HagsEnabled { get; init; }

    /// <summary>The DirectXUserGlobalSettings value; null when absent.</summary>
    public string? DirectXUserGlobalSettings { get; init; }

    /// <summary>WindowedOptimizations is on; null when it cannot be read.</summary>
    public bool? WindowedOptimizations { get; init; }
}
