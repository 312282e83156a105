/*
 * Stores a sign-in session as JSON, sealed with Windows DPAPI for the current user, through a
 * generic ProtectedJsonFile that SecureSessionStore wraps with a fixed purpose string. That
 * purpose string becomes the DPAPI entropy, so a file saved under one purpose will not unprotect
 * under another. FileProtection holds the seal and unseal functions as static delegates shared by
 * every ProtectedJsonFile. Each Load, Save and Clear runs under the instance's lock. Load treats
 * an unreadable file like a missing one and deletes it, and Save writes a temporary file and then
 * moves it over the target.
 */
using System.Text.Json;
using System.Threading;
using Tweaker.Core.Logging;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tweaker.Tests")]

namespace Tweaker.Runtime.Account;

/// <summary>Keeps the sign-in session encrypted with DPAPI for the current user.</summary>
public sealed class SecureSessionStore
{
    private readonly ProtectedJsonFile<AccountSession> _file;

    public SecureSessionStore(string path, ILog? log = null) =>
        _file = new ProtectedJsonFile<AccountSession>(path, "Tweaker.AccountSession.v1", log);

    public AccountSession? Load() => _file.Load();

    public void Save(AccountSession session) => _file.Save(session);

    public void Clear() => _file.Clear();
}

/// <summary>
/// The sealing of both protected files: DPAPI for the current user. Tests on a system without DPAPI
/// put their own pair here.
/// </summary>
internal static class FileProtection
{
    /// <summary>
    /// A static mutable field, so a pair assigned by tests replaces sealing for every protected
    /// file in the process; the CurrentUser scope means only the same Windows user can unprotect
    /// the bytes.
    /// </summary>
    internal static Func<byte[], byte[], byte[]> Protect = (plain, entropy) =>
        System.Security.Cryptography.ProtectedData.Protect(plain, entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);

    internal static Func<byte[], byte[], byte[]> Unprotect = (cipher, entropy) =>
        System.Security.Cryptography.ProtectedData.Unprotect(cipher, entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
}

/// <summary>A JSON file encrypted with DPAPI for the current user.</summary>
public sealed class ProtectedJsonFile<T>
where T : class
{
    /// <summary>
    /// The UTF-8 bytes of the purpose string, passed to both Protect and Unprotect; a mismatch
    /// makes Unprotect throw CryptographicException, which Load handles as an unreadable file.
    /// </summary>
    private readonly byte[] _entropy;
    private readonly Lock _lock = new();
    private readonly string _path;
    private readonly ILog? _log;

    /// <summary>
    /// camelCase names on both write and read, so Save and Load agree on the stored property names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public ProtectedJsonFile(string path, string purpose, ILog? log = null)
    {
        _path = path;
        _log = log;
        _entropy = System.Text.Encoding.UTF8.GetBytes(purpose);
    }

    /// <summary>Returns <c>null</c> when the file is missing or could not be read;
    /// an unreadable file is deleted.</summary>
    public T? Load()
    {
        lock (_lock)
        {
            // A missing file gives null without a log entry or a delete.
            if (!File.Exists(_path))
            {
                return null;
            }

            try
            {
                var cipher = File.ReadAllBytes(_path);
                var plain = FileProtection.Unprotect(cipher, _entropy);
                try
                {
                    return JsonSerializer.Deserialize<T>(plain, Options);
                }
                finally
                {
                    // Runs even when Deserialize throws, so the decrypted bytes are wiped either
                    // way; the returned object still holds its values as strings.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
                }
            }
            catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException
                                                  or JsonException or IOException
                                                  or UnauthorizedAccessException)
            {
                // Only the file name and the exception's type name are logged, never the file
                // contents.
                _log?.Warn(Path.GetFileName(_path) + " unreadable, discarded (" + exception.GetType().Name + ")");
                // After the delete, later Loads return null at the File.Exists check.
                TryDelete();
                return null;
            }
        }
    }

    public void Save(T value)
    {
        lock (_lock)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(value, Options);
            try
            {
                var cipher = FileProtection.Protect(plain, _entropy);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

                // Written through a temporary file, so that no file is left half written.
                var temp = _path + ".tmp";
                // If the process stops before the Move, only the .tmp file is left and the old
                // file stays intact; TryDelete removes both.
                File.WriteAllBytes(temp, cipher);
                File.Move(temp, _path, overwrite: true);
            }
            finally
            {
                // Runs even when Protect or a file write throws; unlike Load, Save lets those
                // exceptions reach the caller.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            TryDelete();
        }
    }

    private void TryDelete()
    {
        try
        {
            File.Delete(_path);
            // Also removes a temporary file left by an interrupted Save.
            File.Delete(_path + ".tmp");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed delete is only logged, so Clear and Load still return normally.
            _log?.Warn("could not delete " + Path.GetFileName(_path), exception);
        }
    }
}
