using Tweaker.App.Controls;
using Tweaker.Runtime.Games;

namespace Tweaker.App.ViewModels;

/// <summary>One detected-game row of the Games page.</summary>
public sealed class GameRow : Infrastructure.ObservableObject
{
    private readonly Func<bool> _runtimeOn;

    /// <summary>
    /// Status and Visual are fixed for the row's lifetime; only the runtime-dependent captions can
    /// change, via RuntimeChanged.
    /// </summary>
    public GameRow(GameStatus status, GameVisual visual, Func<bool> runtimeOn)
    {
        // Kept as a delegate rather than a bool so every row sees the current optimizer setting
        // without being rebuilt.
        _runtimeOn = runtimeOn;
        Status = status;
        Visual = visual;
    }

    /// <summary>The detected status the row displays.</summary>
    public GameStatus Status { get; }

    /// <summary>Cover-art and accent resolution for the row tile.</summary>
    public GameVisual Visual { get; }

    /// <summary>Display name from the game's profile.</summary>
    public string Name => Status.Profile.Name;

    /// <summary>
    /// Edition label of the game's profile. Custom-folder games get the fixed "Custom" label.
    /// </summary>
    public string Edition => Status.Profile.IsCustom ? "Custom" : Status.Profile.EditionLabel;

    /// <summary>Install state caption.</summary>
    public string StateText => Status.State switch
    {
        GameState.Installed => "Detected",
        GameState.PathInvalid => "Path no longer valid",
        _ => "Not detected",
    };

    /// <summary>Install state badge/accent colour.</summary>
    public StatusKind StateKind => Status.State switch
    {
        GameState.Installed => StatusKind.Positive,
        GameState.PathInvalid => StatusKind.Warning,
        _ => StatusKind.Off,
    };

    /// <summary>The matched executable path.</summary>
    public string Path => Status.ExecutablePath;

    /// <summary>True for an accepted install (state Detected).</summary>
    public bool IsInstalled => Status.State == GameState.Installed;

    /// <summary>Signal line caption; an action prompt for non-installed rows.</summary>
    public string OptimizeText => IsInstalled
        ? (!_runtimeOn() ? "Runtime optimizer off"
            : (Status.Entry?.SettingsSaved ?? false) ? "Optimized while it runs · own profile"
            : "Optimized while it runs")
        : "Click to locate";

    /// <summary>Signal line colour.</summary>
    public StatusKind OptimizeKind => IsInstalled
        ? (!_runtimeOn() ? StatusKind.Neutral : StatusKind.Signal)
        : StatusKind.Off;

    /// <summary>
    /// Re-derives the runtime caption/colour, e.g. after the runtime optimizer is toggled.
    /// </summary>
    public void RuntimeChanged()
    {
        // OptimizeText and OptimizeKind read the runtime flag through the delegate on every get,
        // so nothing is cached; raising both names is what makes bindings re-read them after a
        // toggle.
        Raise(nameof(OptimizeText));
        // Raised alongside OptimizeText so the caption and its colour never disagree after a
        // toggle.
        Raise(nameof(OptimizeKind));
    }
}
