namespace Tweaker.Runtime.Account;

/// <summary>What the server answered to an access check.</summary>
public enum AccessReplyKind { Allowed, Denied, DeviceLimit, Unauthorized, Unreachable, Malformed }

/// <summary>The access state the user sees.</summary>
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

/// <summary>The outcome of a key activation.</summary>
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

/// <summary>The outcome of removing a device from the account.</summary>
public enum DeactivateOutcome { Deactivated, NotThisDevice, NoDevice, Unauthorized, Unreachable, Failed }

/// <summary>The outcome of linking a key to the account.</summary>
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

/// <summary>Why a licence token was not accepted.</summary>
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

/// <summary>The saved licence state. <see cref="ToString"/> prints no token.</summary>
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
