/*
 * Records an authentication status with an optional user, message and offline flag, and derives
 * whether it is signed in or busy.
 */
namespace Tweaker.Runtime.Account;

public sealed record AuthState(
    AuthStatus Status, AccountUser? User = null, string? Message = null, bool Offline = false)
{
    public bool IsSignedIn => Status == AuthStatus.SignedIn;
    public bool IsBusy => Status is AuthStatus.Restoring or AuthStatus.WaitingForBrowser or AuthStatus.Exchanging
        or AuthStatus.SigningOut;
}
