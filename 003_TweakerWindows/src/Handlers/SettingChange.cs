using System.Runtime.InteropServices;

namespace Tweaker.Windows.Handlers;

/// <summary>Announces changed settings to running programs (WM_SETTINGCHANGE), e.g. the areas of CustomSettings.BroadcastAreas.</summary>
public static class SettingChange
{
    private const uint WM_SETTINGCHANGE = 0x001A, SMTO_ABORTIFHUNG = 0x0002;
    private static readonly IntPtr HWND_BROADCAST = 0xFFFF;

    /// <summary>One broadcast per area ("Policy", "ImmersiveColorSet", "TraySettings"), waiting at most a second on each window.</summary>
    public static void Broadcast(IEnumerable<string> areas)
    {
        foreach (var area in areas)
            SendMessageTimeoutW(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, area, SMTO_ABORTIFHUNG, 1000, out _);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, uint msg, IntPtr wParam, string lParam,
        uint flags, uint timeout, out IntPtr result);
}
