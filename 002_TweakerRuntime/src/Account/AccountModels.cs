namespace Tweaker.Runtime.Account;

/// <summary>Where sign-in stands: still on this PC, or already back from the browser.</summary>
public enum AuthStatus { SignedOut, Restoring, WaitingForBrowser, Exchanging, SignedIn, SigningOut }

/// <summary>The provider whose sign-in page is opened.</summary>
public enum OAuthProvider { Google, Discord }

/// <summary>The outcome of a session refresh.</summary>
public enum RefreshOutcome { Refreshed, Rejected, Offline }

/// <summary>Which page the browser is shown after the return.</summary>
public enum CallbackPageKind { Success, Cancelled, Failed, NotFound }

/// <summary>Account details, without secrets.</summary>
public sealed record AccountUser(
    string Id, string? Email, string? DisplayName, string? AvatarUrl, string? Provider);

/// <summary>A sign-in session. It is saved only encrypted, through <see cref="SecureSessionStore"/>,
/// and <see cref="ToString"/> prints no tokens.</summary>
public sealed record AccountSession(
    string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, AccountUser User)
{
    /// <summary>
    /// True once less than the margin remains, and also when the session has already expired; a
    /// zero margin reports plain expiry.
    /// </summary>
    public bool ExpiresWithin(TimeSpan margin) => DateTimeOffset.UtcNow + margin >= ExpiresAt;

    /// <summary>
    /// Only the user id and expiry are printed, so logging a session never exposes the access or
    /// refresh token.
    /// </summary>
    public override string ToString() => $"AccountSession({User.Id}, expires {ExpiresAt:u})";
}
