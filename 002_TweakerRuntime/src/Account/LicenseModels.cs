namespace Tweaker.Runtime.Account;

/// <summary>Что сервер ответил на проверку доступа.</summary>
public enum AccessReplyKind { Allowed, Denied, DeviceLimit, Unauthorized, Unreachable, Malformed }

/// <summary>Состояние доступа, которое видит пользователь.</summary>
public enum AccessState
{
    Checking,
    SignedOut,
    Active,
    Offline,
    NoLicense,
    Refunded,
    Revoked,
    Expired,
    DeviceLimit,
    Deactivated,
    InternetRequired,
    ServiceUnavailable,
    ClockRollback,
    SessionExpired,
    ServerError
}

/// <summary>Итог активации ключа.</summary>
public enum ActivationOutcome
{
    Activated,
    InvalidKey,
    AlreadyLinked,
    Refused,
    DeviceLimit,
    NetworkError,
    SignInRequired,
    Busy
}

/// <summary>Итог снятия устройства с аккаунта.</summary>
public enum DeactivateOutcome { Released, NotThisDevice, NoDevice, Unauthorized, Unreachable, Failed }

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
    None,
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
