/*
 * Carries the current access verdict with an optional message, device name and timestamps; only
 * the entitled and temporarily-offline states count as unlocked.
 */
namespace Tweaker.Runtime.Account;

public sealed record AccessStatus(
    AccessState State,
    string? Message = null,
    string? DeviceName = null,
    DateTimeOffset? OfflineUntil = null,
    DateTimeOffset? ServerCheckedAt = null)
{
    /// <summary>Entitled, or inside the offline grace period; every other state locks.</summary>
    public bool IsUnlocked => State is AccessState.EntitledPendingRelease
                                    or AccessState.TemporarilyOffline;
}
