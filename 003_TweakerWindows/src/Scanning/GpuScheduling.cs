/*
 * Asks the display driver through gdi32's kernel-mode D3DKMT entry points whether
 * hardware-accelerated GPU scheduling is supported and enabled. Query enumerates adapters twice,
 * first for the count and then into an unmanaged buffer of that size. It then reads a 4-byte caps
 * value per adapter, ORs the two bits across adapters and closes each handle. It returns null when
 * enumeration fails, no adapter answers, or the entry points are missing.
 */
using System.Runtime.InteropServices;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Hardware accelerated GPU scheduling (HAGS) as the driver reports it: WDDM 2.7 caps query
/// (D3DKMTQueryAdapterInfo type 70), bit 0 = supported, bit 1 = enabled.
/// </summary>
public static class GpuScheduling
{
    public sealed record State(bool Supported, bool Enabled);

    /// <summary>Null when the driver could not be queried; the caller falls back to the registry.</summary>
    public static State? Query()
    {
        try
        {
            ENUMADAPTERS2 enumerate = default;
            // The first call passes a zero pAdapters pointer, so only NumAdapters is filled in.
            if (D3DKMTEnumAdapters2(ref enumerate) != 0 || enumerate.NumAdapters == 0)
                return null;

            int adapterStride = Marshal.SizeOf<ADAPTERINFO>();
            IntPtr adapters = Marshal.AllocHGlobal(adapterStride * (int)enumerate.NumAdapters);
            IntPtr caps = Marshal.AllocHGlobal(4);
            try
            {
                enumerate.pAdapters = adapters;
                if (D3DKMTEnumAdapters2(ref enumerate) != 0)
                    return null;

                bool supported = false, enabled = false, any = false;
                for (int i = 0; i < (int)enumerate.NumAdapters; i++)
                {
                    ADAPTERINFO info = Marshal.PtrToStructure<ADAPTERINFO>(adapters + i * adapterStride);
                    // The one caps buffer is reused for every adapter, so it is zeroed first to
                    // keep a failed query from leaving the previous adapter's bits behind.
                    Marshal.WriteInt32(caps, 0);
                    QUERYADAPTERINFO q = new()
                    {
                        hAdapter = info.hAdapter,
                        Type = KMTQAITYPE_WDDM_2_7_CAPS,
                        pPrivateDriverData = caps,
                        PrivateDriverDataSize = 4,
                    };
                    if (D3DKMTQueryAdapterInfo(ref q) == 0)
                    {
                        any = true;
                        uint v = (uint)Marshal.ReadInt32(caps);
                        // Bits are ORed across adapters: caps 3 sets both flags, but one adapter
                        // reporting 1 and another 2 also yields both true.
                        supported |= (v & 1) != 0;
                        enabled |= (v & 2) != 0;
                    }
                    // The handle is closed whether or not the query succeeded.
                    CLOSEADAPTER close = new() { hAdapter = info.hAdapter };
                    D3DKMTCloseAdapter(ref close);
                }
                return any ? new State(supported, enabled) : null;
            }
            finally
            {
                Marshal.FreeHGlobal(caps);
                Marshal.FreeHGlobal(adapters);
            }
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Not WDDM / very old OS: no driver status, the registry heuristic decides.
            return null;
        }
    }

    private const int KMTQAITYPE_WDDM_2_7_CAPS = 70;

    [DllImport("gdi32.dll")] private static extern int D3DKMTEnumAdapters2(ref ENUMADAPTERS2 e);
    [DllImport("gdi32.dll")] private static extern int D3DKMTQueryAdapterInfo(ref QUERYADAPTERINFO q);
    [DllImport("gdi32.dll")] private static extern int D3DKMTCloseAdapter(ref CLOSEADAPTER c);

    /// <summary>
    /// Sequential layout keeps the field order the native functions expect, so fields must not be
    /// reordered or removed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ENUMADAPTERS2 { public uint NumAdapters; public IntPtr pAdapters; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ADAPTERINFO { public uint hAdapter; public uint LuidLow; public int LuidHigh; public uint NumOfSources; public int bPrecisePresentRegionsPreferred; }
    [StructLayout(LayoutKind.Sequential)]
    private struct QUERYADAPTERINFO { public uint hAdapter; public int Type; public IntPtr pPrivateDriverData; public uint PrivateDriverDataSize; }
    [StructLayout(LayoutKind.Sequential)] private struct CLOSEADAPTER { public uint hAdapter; }
}
