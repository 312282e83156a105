namespace Tweaker.Runtime.Games;

/// <summary>What the runtime optimizer does for one game while it runs.</summary>
public sealed record GameSettings
{
    public GamePriority Priority { get; init; }
    public CpuScheduling Cpu { get; init; }
    public bool BackgroundEfficiency { get; init; }
    public bool BackgroundGuard { get; init; }

    /// <summary>What an entry without its own settings stores.</summary>
    public static GameSettings Default { get; } = new();

    /// <summary>The global runtime options expressed as per-game settings.</summary>
    public static GameSettings FromGlobal(RuntimeConfig cfg) => new()
    {
        Priority = cfg.GamePriorityAboveNormal ? GamePriority.AboveNormal : GamePriority.Default,
        Cpu = cfg.GameHighQos ? CpuScheduling.PreferPerformanceCores : CpuScheduling.Automatic,
        BackgroundEfficiency = cfg.EcoQosBackground,
        BackgroundGuard = false,
    };

    /// <summary>The settings of a preset; performance cores are only preferred on a hybrid CPU.</summary>
    public static GameSettings For(GamePreset preset, bool hybridCpu)
    {
        var cores = hybridCpu ? CpuScheduling.PreferPerformanceCores : CpuScheduling.Automatic;
        return preset switch
        {
            GamePreset.Competitive => new() { Priority = GamePriority.High, Cpu = cores, BackgroundEfficiency = true, BackgroundGuard = true },
            GamePreset.Balanced => new() { Priority = GamePriority.AboveNormal, Cpu = cores, BackgroundEfficiency = true },
            GamePreset.Quality => new() { Priority = GamePriority.AboveNormal },
            _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, "Custom has no fixed settings."),
        };
    }

    /// <summary>The preset these settings equal, or Custom.</summary>
    public GamePreset PresetOf(bool hybridCpu) =>
        new[] { GamePreset.Competitive, GamePreset.Balanced, GamePreset.Quality }
            .FirstOrDefault(p => For(p, hybridCpu) == this, GamePreset.Custom);
}
