namespace Tweaker.Runtime.Account;

public sealed record AccessStatus(
    AccessState State,
    string? Message = null,
    string? DeviceName = null,
    DateTimeOffset? OfflineUntil = null,
    DateTimeOffset? LastVerified = null)
{
    public bool IsUnlocked => State is AccessState.Unlocked
                                    or AccessState.Reduced;
}
