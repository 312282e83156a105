/*
 * Checks an executable's Authenticode signature and its signer's name while holding the file open,
 * so the file that was checked is the one the caller goes on to use. OpenVerified opens the file
 * with read-only sharing. Verify passes both the path and the handle to WinVerifyTrust, then walks
 * the provider state to the signer certificate and compares its CN and O names with the expected
 * publisher. On success the open stream passes to the returned VerifiedFile; on any failure the
 * stream is closed and a message is returned instead.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Tweaker.Windows;

/// <summary>An executable held open against writes and deletion, whose signature was verified.</summary>
public sealed class VerifiedFile(string path, FileStream stream) : IDisposable
{
    public string Path { get; } = path;
    /// <summary>
    /// Disposing closes the stream, which lifts the block on writes and deletion. Keep this object
    /// alive for as long as the file must stay unchanged.
    /// </summary>
    public void Dispose() => stream.Dispose();
}

/// <summary>Authenticode checks: the file is opened first (no writers, no deletion) so it cannot be swapped before it starts.</summary>
public static class Authenticode
{
    /// <summary>
    /// The file, kept open, when its signature is valid and the signer is <paramref name="expectedPublisher"/>
    /// (common name or organisation); otherwise null and the reason in <paramref name="error"/>.
    /// </summary>
    public static VerifiedFile? OpenVerified(string path, string expectedPublisher, out string? error)
    {
        FileStream stream;
        try
        {
            // FileShare.Read lets others read the file but not write to or delete it while this
            // stream is open.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Open failures, such as a missing or locked file, return the system message rather
            // than throwing.
            error = e.Message;
            return null;
        }
        error = Verify(path, stream, expectedPublisher);
        // On success the stream belongs to the VerifiedFile and is not disposed here.
        if (error is null) return new VerifiedFile(path, stream);
        // A failed check closes the stream, so the file is not left locked.
        stream.Dispose();
        return null;
    }

    private static string? Verify(string path, FileStream stream, string expectedPublisher)
    {
        // The path is copied to unmanaged memory because WINTRUST_FILE_INFO holds raw pointers.
        // Both this copy and filePtr are freed in the finally block.
        var pathPtr = Marshal.StringToHGlobalUni(path);
        // Giving the open handle along with the path makes WinVerifyTrust check the file that is
        // already held open.
        var file = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = pathPtr,
            hFile = stream.SafeFileHandle.DangerousGetHandle(),
        };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(file, filePtr, false);
        // Revocation is not checked and no UI is shown. WTD_STATEACTION_VERIFY keeps the provider
        // state in hWVTStateData, so the signer can be read after the call.
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = filePtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
        };
        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            var result = WinVerifyTrust(-1, ref action, ref data);
            // Any non-zero result is a failed check. The code is shown as eight hex digits; for
            // example, -1 prints as 0xFFFFFFFF.
            if (result != 0)
                return $"The signature of {System.IO.Path.GetFileName(path)} is not valid (0x{result:X8}).";
            // Signer 0, and certificate 0 of its chain, give the signing certificate itself. A
            // zero pointer at either step means the certificate could not be read.
            var signer = WTHelperGetProvSignerFromChain(WTHelperProvDataFromStateData(data.hWVTStateData), 0, false, 0);
            var certificate = signer == 0 ? 0 : WTHelperGetProvCertFromChain(signer, 0);
            if (certificate == 0) return "The signer certificate could not be read.";
            // CRYPT_PROVIDER_CERT: cbStruct, then the certificate context pointer.
            using var cert = new X509Certificate2(Marshal.ReadIntPtr(certificate, IntPtr.Size));
            // Only the subject's CN and O attributes take part in the comparison.
            var names = cert.SubjectName.EnumerateRelativeDistinguishedNames()
                .Where(n => n.GetSingleElementType().FriendlyName is "CN" or "O")
                .Select(n => n.GetSingleElementValue());
            // The match is exact and case-sensitive. For a subject of CN=Example Signer, O=Example
            // Org, either full name is accepted, but "example signer" is not.
            return names.Contains(expectedPublisher, StringComparer.Ordinal)
                ? null
                : $"{System.IO.Path.GetFileName(path)} is signed by \"{cert.GetNameInfo(X509NameType.SimpleName, false)}\", not by {expectedPublisher}.";
        }
        finally
        {
            // The state is closed even after a failed check, and before the memory it refers to is
            // freed.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(-1, ref action, ref data);
            Marshal.FreeHGlobal(filePtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1, WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO { public uint cbStruct; public nint pcwszFilePath, hFile, pgKnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);
    [DllImport("wintrust.dll")]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);
    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvSignerFromChain(nint provData, uint signer, bool counterSigner, uint counterSignerIndex);
    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint cert);
}
