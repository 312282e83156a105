namespace Tweaker.Runtime.Games;

/// <summary>Profile + detection + what's stored.</summary>
public sealed record GameStatus(GameProfile Profile, GameState State, GameEntry? Entry)
{
    /// <summary>The chosen executable, if one is recorded.</summary>
    public string? ExecutablePath => Entry?.ExecutablePath;
}

/// <summary>Outcome of resolving a chosen game executable.</summary>
public sealed record GameSelection(
    bool Ok,
    string? ExecutablePath,
    string? InstallDir,
    string? Warning,
    string? Error);
