namespace Tweaker.Runtime.Account;

/// <summary>Где сейчас вход: на компьютере или уже вернулись из браузера.</summary>
public enum AuthStatus { SignedOut, Restoring, WaitingForBrowser, Exchanging, SignedIn, SigningOut }

/// <summary>Поставщик, через которого открывается страница входа.</summary>
public enum OAuthProvider { Google, Discord }

/// <summary>Итог обновления сессии.</summary>
public enum RefreshOutcome { Refreshed, Rejected, Offline }

/// <summary>Какую страницу показать браузеру после возврата.</summary>
public enum CallbackPageKind { Success, Cancelled, Failed, NotFound }

/// <summary>Данные аккаунта без секретов.</summary>
public sealed record AccountUser(
    string Id, string? Email, string? DisplayName, string? AvatarUrl, string? Provider);

/// <summary>Сессия входа. Сохраняется только зашифрованной через <see cref="SecureSessionStore"/>,
/// а <see cref="ToString"/> не выводит токены.</summary>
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
