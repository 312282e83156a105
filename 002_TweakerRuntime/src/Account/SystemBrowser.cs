using System.Diagnostics;

namespace Tweaker.Runtime.Account;

/// <summary>Opens web addresses in the user's default browser.</summary>
public sealed class SystemBrowser : IBrowserLauncher
{
    /// <summary>
    /// Only http and https are handed to the shell, so no other scheme can start a program.
    /// Throws Win32Exception when nothing can open the address.
    /// </summary>
    public void Open(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            throw new InvalidOperationException("Only web addresses can be opened in the browser.");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }
}
