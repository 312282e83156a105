namespace Tweaker.Runtime.Legal;

/// <summary>The licence agreement.</summary>
public static class LicenseAgreement
{
    /// <summary>
    /// Compared as text; change it to require a fresh acceptance.
    /// </summary>
    public const string Version = "1.0";
}
