using System.Diagnostics;

namespace Tweaker.Runtime.Account;

/// <summary>Opens web addresses in the user's default browser.</summary>
public sealed class SystemBrowser : IBrowserLauncher
{
    /// <summary>Throws Win32Exception when nothing can open the address.</summary>
    public void Open(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
