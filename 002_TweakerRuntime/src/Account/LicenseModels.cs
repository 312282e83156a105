namespace Tweaker.Runtime.Account;

/// <summary>Что сервер ответил на проверку доступа.</summary>
public enum AccessReplyKind { Allowed, Denied, DeviceLimit, Unauthorized, Unreachable, Malformed }

/// <summary>Состояние доступа, которое видит пользователь.</summary>
public enum AccessState
{
    Checking,
    SignedOut,
    /// <summary>Entitled, confirmed by the server; this PC holds the seat and can release it.</summary>
    EntitledPendingRelease,
    /// <summary>The server cannot be reached; a valid cached licence keeps the app unlocked until it ends.</summary>
    TemporarilyOffline,
    NotEntitled,
    Refunded,
    Revoked,
    Expired,
    LicenseDeviceConflict,
    DeviceNotActivated,
    /// <summary>The server cannot be reached and no valid cached licence exists: locked.</summary>
    Offline,
    ServiceBlocked,
    ClockInvalid,
    SessionInvalid,
    UntrustedResponse,
    /// <summary>A failure on this PC (device identity, licence cache).</summary>
    ServerError
}

/// <summary>Итог активации ключа.</summary>
public enum ActivationOutcome
{
    Activated,
    InvalidCode,
    OwnedByAnotherAccount,
    NotLinked,
    DeviceActivationLimitReached,
    NetworkError,
    VerificationRejected,
    Busy
}

/// <summary>Итог снятия устройства с аккаунта.</summary>
public enum DeactivateOutcome { Deactivated, NotThisDevice, NoDevice, Unauthorized, Unreachable, Failed }

/// <summary>Итог отнесения ключа к аккаунту.</summary>
public enum RedeemOutcome
{
    Accepted,
    InvalidKey,
    AlreadyLinked,
    Refused,
    NetworkError,
    SignInRequired,
    Unavailable
}

/// <summary>Почему токен лицензии не принят.</summary>
public enum TokenProblem
{
    Ok,
    Malformed,
    WrongAlgorithm,
    BadSignature,
    WrongIssuer,
    WrongAudience,
    WrongProduct,
    NotActive,
    WrongUser,
    WrongDevice,
    BadLifetime,
    Expired
}

/// <summary>Сохранённое состояние лицензии. <see cref="ToString"/> не выводит токен.</summary>
public sealed record LicenseCache(
    string UserId,
    string Token,
    DateTimeOffset TrustedServerTime,
    DateTimeOffset LatestLocalTime)
{
    /// <summary>
    /// Only the user id is printed; the token never reaches logs.
    /// </summary>
    public override string ToString() => "LicenseCache(" + UserId + ")";
}
