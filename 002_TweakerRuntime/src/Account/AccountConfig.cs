/*
 * Holds the fixed settings of the account and licensing client: the service endpoint and key, the
 * loopback redirect for browser sign-in, a public key with expected issuer and audience names for
 * entitlements, and the timings that bound sign-in, offline grace, clock skew and re-verification.
 */
namespace Tweaker.Runtime.Account;

public static class AccountConfig
{
    /// <summary>
    /// The endpoint and the publishable key are only constants here; what uses them is outside this
    /// class.
    /// </summary>
    public const string SupabaseUrl = "https://YOUR_PROJECT_ID.supabase.co";
    public const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>
    /// The system browser's redirect target on the loopback address.
    /// </summary>
    public const int CallbackPort = 54389;
    public const string CallbackPath = "/auth/callback";
    /// <summary>
    /// Built from the two constants above, so changing the port or path changes the redirect with
    /// it; it always targets the IPv4 loopback address over plain HTTP.
    /// </summary>
    public static string RedirectUri => $"http://127.0.0.1:{CallbackPort}{CallbackPath}";

    public const string ProductUrl = "https://product.example/";
    public const string SupportUrl = "https://support.example/";

    /// <summary>
    /// A PEM-encoded public key; the explicit newlines keep the header, body and footer on separate
    /// lines as PEM framing expects.
    /// </summary>
    public const string EntitlementVerifyPublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0jQrn0DHMoS23OJchGSgs5gEXygK\n" +
        "UbCpoEXt3y0HrzCIaWtRf5dW286QTn6CbzjTnL1KDqtE4tlWACb1ZMSE7Q==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// The issuer and audience are plain fixed strings kept beside the key they belong with.
    /// </summary>
    public const string EntitlementIssuer = "mitarel-tweaker-license";
    public const string EntitlementAudience = "mitarel-tweaker-desktop";

    /// <summary>
    /// The product this application identifies itself as to the account service.
    /// </summary>
    public const string Product = "tweaker";

    // -----------------------------------------------------------------------
    // Timings.
    // -----------------------------------------------------------------------
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// <summary>How long a device stays unlocked when verification cannot be reached.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(48);

    /// <summary>Allowance for a skewed client clock when reading an entitlement's own dates.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>Cadence of the background re-check while unlocked.</summary>
    public static readonly TimeSpan VerifyInterval = TimeSpan.FromMinutes(15);

    /// <summary>Delay before a transient verification failure is retried.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

    /// <summary>Minimum spacing between verification passes not driven by explicit user intent.</summary>
    public static readonly TimeSpan MinVerifySpacing = TimeSpan.FromSeconds(60);
}
