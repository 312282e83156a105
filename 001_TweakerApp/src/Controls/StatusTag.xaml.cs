namespace Tweaker.App.Controls;

/// <summary>
/// Neutral is first, so an unassigned StatusKind holds Neutral.
/// </summary>
public enum StatusKind
{
    Neutral,
    Signal,
    Positive,
    Warning,
    Fault,
    Off,
}
