using System.Runtime.InteropServices;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.Windows.Handlers;

/// <summary>
/// A per-user SystemParametersInfo setting. Writes persist to the user profile and are broadcast
/// (SPIF_UPDATEINIFILE | SPIF_SENDCHANGE). Read as SPI with the value in <see cref="SpiValue"/> form.
/// </summary>
public sealed class SystemParameterHandler : ActionHandler<SystemParameterAction>
{
    public override ActionState Read(SystemParameterAction a) =>
        new(true, "SPI", SpiValue.Format(Get(a.Parameter)));

    public override ActionState Target(SystemParameterAction a) =>
        new(true, "SPI", SpiValue.Format(SpiValue.Parse(a.Parameter, a.Value)));

    public override void Write(SystemParameterAction a) => Set(a.Parameter, SpiValue.Parse(a.Parameter, a.Value));

    public override void Restore(SystemParameterAction a, ActionState state) =>
        Set(a.Parameter, SpiValue.Parse(a.Parameter, state.Data));

    public override bool RequiresAdmin(SystemParameterAction a) => false;

    public override string Describe(SystemParameterAction a) => $"System parameter {a.Parameter}";

    private const uint SPI_GETKEYBOARDSPEED = 0x000A, SPI_SETKEYBOARDSPEED = 0x000B,
        SPI_GETKEYBOARDDELAY = 0x0016, SPI_SETKEYBOARDDELAY = 0x0017,
        SPI_GETMOUSE = 0x0003, SPI_SETMOUSE = 0x0004,
        SPI_GETFILTERKEYS = 0x0032, SPI_SETFILTERKEYS = 0x0033,
        SPI_GETTOGGLEKEYS = 0x0034, SPI_SETTOGGLEKEYS = 0x0035,
        SPI_GETSTICKYKEYS = 0x003A, SPI_SETSTICKYKEYS = 0x003B,
        SPI_GETMENUSHOWDELAY = 0x006A, SPI_SETMENUSHOWDELAY = 0x006B,
        SPIF_UPDATEINIFILE_SENDCHANGE = 0x01 | 0x02,
        HOTKEYACTIVE = 0x04; // SKF_/FKF_/TKF_HOTKEYACTIVE

    // FILTERKEYS is the largest of the three accessibility structs (cbSize, dwFlags, four timings);
    // STICKYKEYS and TOGGLEKEYS are its first two fields.
    private static (uint Get, uint Set, uint Size)? Accessibility(string parameter) => parameter switch
    {
        "stickyKeysHotkey" => (SPI_GETSTICKYKEYS, SPI_SETSTICKYKEYS, 8),
        "filterKeysHotkey" => (SPI_GETFILTERKEYS, SPI_SETFILTERKEYS, 24),
        "toggleKeysHotkey" => (SPI_GETTOGGLEKEYS, SPI_SETTOGGLEKEYS, 8),
        _ => null,
    };

    private static int[] Get(string parameter)
    {
        if (Accessibility(parameter) is { } acc)
        {
            var s = ReadAccessibility(acc.Get, acc.Size);
            return [(s[1] & HOTKEYACTIVE) != 0 ? 1 : 0];
        }
        if (parameter == "mouse")
        {
            var mouse = new int[3];
            Check(SystemParametersInfoW(SPI_GETMOUSE, 0, mouse, 0));
            return [mouse[2], mouse[0], mouse[1]];
        }
        uint action = parameter switch
        {
            "keyboardDelay" => SPI_GETKEYBOARDDELAY,
            "keyboardSpeed" => SPI_GETKEYBOARDSPEED,
            "menuShowDelay" => SPI_GETMENUSHOWDELAY,
            _ => throw SpiValue.Unknown(parameter),
        };
        Check(SystemParametersInfoW(action, 0, out int value, 0));
        return [value];
    }

    private static void Set(string parameter, int[] v)
    {
        if (Accessibility(parameter) is { } acc)
        {
            var s = ReadAccessibility(acc.Get, acc.Size);
            s[1] = v[0] != 0 ? s[1] | HOTKEYACTIVE : s[1] & ~HOTKEYACTIVE;
            Check(SystemParametersInfoW(acc.Set, acc.Size, s, SPIF_UPDATEINIFILE_SENDCHANGE));
            return;
        }
        if (parameter == "mouse")
        {
            int[] mouse = [v[1], v[2], v[0]];
            Check(SystemParametersInfoW(SPI_SETMOUSE, 0, mouse, SPIF_UPDATEINIFILE_SENDCHANGE));
            return;
        }
        uint action = parameter switch
        {
            "keyboardDelay" => SPI_SETKEYBOARDDELAY,
            "keyboardSpeed" => SPI_SETKEYBOARDSPEED,
            "menuShowDelay" => SPI_SETMENUSHOWDELAY,
            _ => throw SpiValue.Unknown(parameter),
        };
        Check(SystemParametersInfoW(action, (uint)v[0], IntPtr.Zero, SPIF_UPDATEINIFILE_SENDCHANGE));
    }

    private static uint[] ReadAccessibility(uint action, uint size)
    {
        var s = new uint[size / 4];
        s[0] = size;
        Check(SystemParametersInfoW(action, size, s, 0));
        return s;
    }

    private static void Check(bool ok)
    {
        if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint uiParam, int[] pvParam, uint winIni);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint uiParam, uint[] pvParam, uint winIni);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint uiParam, out int pvParam, uint winIni);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint uiParam, IntPtr pvParam, uint winIni);
}

/// <summary>
/// System parameter values as text: "mouse" is "acceleration,threshold1,threshold2" as the Control
/// Panel stores them (MouseSpeed 0–2, MouseThreshold1, MouseThreshold2; SPI_GETMOUSE orders them
/// thresholds first), "keyboardDelay" 0–3, "keyboardSpeed" 0–31, the three accessibility shortcuts 0 or 1,
/// "menuShowDelay" milliseconds.
/// </summary>
public static class SpiValue
{
    public static int[] Parse(string parameter, string? value)
    {
        var parts = (value ?? throw new ArgumentException($"No value for system parameter '{parameter}'."))
            .Split(',', StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        var (count, max) = parameter switch
        {
            "mouse" => (3, int.MaxValue),
            "keyboardDelay" => (1, 3),
            "keyboardSpeed" => (1, 31),
            "stickyKeysHotkey" or "filterKeysHotkey" or "toggleKeysHotkey" => (1, 1),
            "menuShowDelay" => (1, int.MaxValue),
            _ => throw Unknown(parameter),
        };
        if (parts.Length != count || parts.Any(p => p < 0 || p > max) || (parameter == "mouse" && parts[0] > 2))
            throw new ArgumentException($"'{value}' is not a valid value for system parameter '{parameter}'.");
        return parts;
    }

    public static string Format(int[] values) => string.Join(",", values);

    internal static ArgumentException Unknown(string parameter) => new($"Unknown system parameter '{parameter}'.");
}
