/*
 * Creates a random PKCE code verifier and its SHA-256 challenge, both encoded as base64url without
 * padding.
 */
using System.Security.Cryptography;
using System.Text;

namespace Tweaker.Runtime.Account;

/// <summary>
/// PKCE (RFC 7636) verifier/challenge generation. The verifier never leaves this
/// device.
/// </summary>
public static class Pkce
{
    /// <summary>
    /// 32 random bytes give 44 base64 characters ending in one '=', so the verifier is 43
    /// characters.
    /// </summary>
    public static string CreateVerifier()
        => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Challenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    internal static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
