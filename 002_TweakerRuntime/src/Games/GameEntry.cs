namespace Tweaker.Runtime.Games;

/// <summary>One game as stored in games.json: where it is installed and its own runtime settings.</summary>
public sealed record GameEntry
{
    public required string ProfileId { get; init; }
    public required string DisplayName { get; init; }
    public required string ExecutablePath { get; init; }
    public required string InstallDir { get; init; }
    public GameEntryKind Kind { get; init; }
    public DateTimeOffset? LastValidatedUtc { get; init; }

    /// <summary>Only in force when <see cref="SettingsSaved"/>; otherwise the global runtime settings apply.</summary>
    public GameSettings Settings { get; init; } = GameSettings.Default;
    public bool SettingsSaved { get; init; }
}
