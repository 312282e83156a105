namespace Tweaker.Core.Model;

/// <summary>
/// One reading (or the target) of one action's machine value in a uniform string form.
/// Kind names the form (DWORD, SZ, MULTI_STRING, BINARY, KEY, KEY_DEFAULT, SPI, POWER, SCHEME,
/// STARTTYPE, TASK, BCD); Data is the value as text. A missing value has Exists false.
/// </summary>
public sealed record ActionState(bool Exists, string? Kind = null, string? Data = null)
{
    public static ActionState Absent { get; } = new(false);

    /// <summary>Same value: both absent, or both present with the same kind and data (case aside).</summary>
    public bool Matches(ActionState other) =>
        Exists == other.Exists
        && (!Exists || (string.Equals(Kind, other.Kind, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(Data, other.Data, StringComparison.OrdinalIgnoreCase)));
}
