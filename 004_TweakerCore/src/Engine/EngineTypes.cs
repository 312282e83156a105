using Tweaker.Core.Model;

namespace Tweaker.Core.Engine;

/// <summary>Where a tweak stands on this machine.</summary>
public enum TweakState
{
    /// <summary>Could not be read, or has nothing to read.</summary>
    Unknown,
    /// <summary>Not something the tool applies (a researched entry).</summary>
    NotApplicable,
    /// <summary>Outside its Windows range, or an action kind this build has no handler for.</summary>
    Unsupported,
    /// <summary>No action at its target.</summary>
    NotApplied,
    /// <summary>Some actions at their target.</summary>
    Partial,
    /// <summary>Every action at its target.</summary>
    Applied,
}

/// <summary>What one apply, turn-off or undo did for one tweak.</summary>
public enum OutcomeKind
{
    Applied,
    /// <summary>Written; takes effect after a restart or sign-out.</summary>
    PendingRestart,
    /// <summary>Already in the wanted state; nothing written.</summary>
    AlreadyCompliant,
    /// <summary>Refused: contraindicated, experimental, unsupported, or a replay the policy rejects.</summary>
    RefusedForSafety,
    /// <summary>Needs administrator rights the process does not have.</summary>
    RequiresAdmin,
    Failed,
    /// <summary>A write failed and the writes before it were put back.</summary>
    RolledBack,
    /// <summary>The previous value was put back.</summary>
    Reverted,
    /// <summary>Changed elsewhere since it was written; not overwritten unless forced.</summary>
    Conflict,
    NothingToUndo,
}

/// <summary>Detection of one tweak: its state and every action's reading.</summary>
public sealed record TweakStatus(TweakState State, IReadOnlyList<ActionStatus> Actions);

/// <summary>One action's reading; Index points into the tweak's Actions.</summary>
public sealed record ActionStatus(int Index, string Description, ActionState? Current, ActionState? Target,
    bool AtTarget, bool RequiresAdmin, string? Error = null);

/// <summary>A tweak as it stands on this PC, with what the tool knows about it.</summary>
public sealed record Assessment
{
    public required TweakDefinition Tweak { get; init; }
    public required TweakStatus Status { get; init; }
    /// <summary>Whether the benefit is live: false while a restart is pending, true when the Windows default gives it.</summary>
    public bool? Effective { get; init; }
    public bool AppliedByUs { get; init; }
    public bool TurnedOffByUs { get; init; }
    /// <summary>Every action has a single off value.</summary>
    public bool CanTurnOff { get; init; }
    public bool Recommended { get; init; }
    /// <summary>The contraindications that hold here.</summary>
    public IReadOnlyList<FactRule> Contraindications { get; init; } = [];
    public string Verdict { get; init; } = "";
}

/// <summary>One value change (or, for a dry run, one that would be made).</summary>
public sealed record ActionChange(string Description, ActionState Before, ActionState After);

public sealed record TweakOutcome
{
    public required string TweakId { get; init; }
    public required OutcomeKind Kind { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<ActionChange> Changes { get; init; } = [];
}

public sealed record ApplyOptions
{
    /// <summary>The snapshot's label.</summary>
    public string? Label { get; init; }
    /// <summary>List the changes, write nothing.</summary>
    public bool DryRun { get; init; }
    public bool AllowExperimental { get; init; }
    /// <summary>Apply despite contraindications.</summary>
    public bool Force { get; init; }
    /// <summary>Called on the worker before (outcome null) and after each tweak.</summary>
    public Action<string, TweakOutcome?>? Progress { get; init; }
}
