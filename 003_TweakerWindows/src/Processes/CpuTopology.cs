using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Tweaker.Windows.Processes;

/// <summary>One CPU set (a logical processor as the scheduler sees it). A higher efficiency class is a faster core.</summary>
public sealed record CpuSet(uint Id, ushort Group, byte CoreIndex, byte EfficiencyClass);

/// <summary>
/// The CPU sets of this machine. Hybrid means more than one efficiency class; the performance sets are
/// those of the highest class.
/// </summary>
public sealed class CpuTopology(IReadOnlyList<CpuSet> sets)
{
    private IReadOnlyList<CpuSet> Sets { get; } = sets;

    private byte Top => Sets.Count == 0 ? (byte)0 : Sets.Max(s => s.EfficiencyClass);

    public bool IsHybrid => Sets.Select(s => s.EfficiencyClass).Distinct().Count() > 1;

    /// <summary>Physical cores of the highest class.</summary>
    public int PerformanceCores => Cores(s => s.EfficiencyClass == Top);

    /// <summary>Physical cores of any lower class.</summary>
    public int EfficiencyCores => Cores(s => s.EfficiencyClass < Top);

    public IReadOnlyList<uint> PerformanceSetIds => [.. Sets.Where(s => s.EfficiencyClass == Top).Select(s => s.Id)];

    private int Cores(Func<CpuSet, bool> which) => Sets.Where(which).Select(s => (s.Group, s.CoreIndex)).Distinct().Count();

    /// <summary>Reads the CPU sets with GetSystemCpuSetInformation.</summary>
    public static CpuTopology Read()
    {
        GetSystemCpuSetInformation(0, 0, out var length, 0, 0);
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetSystemCpuSetInformation(buffer, length, out length, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var sets = new List<CpuSet>();
            for (var offset = 0; offset < length;)
            {
                var item = buffer + offset;
                // SYSTEM_CPU_SET_INFORMATION: Size, Type, then Id, Group, LogicalProcessorIndex,
                // CoreIndex, LastLevelCacheIndex, NumaNodeIndex, EfficiencyClass.
                if (Marshal.ReadInt32(item, 4) == CpuSetInformation)
                    sets.Add(new CpuSet((uint)Marshal.ReadInt32(item, 8), (ushort)Marshal.ReadInt16(item, 12),
                        Marshal.ReadByte(item, 15), Marshal.ReadByte(item, 18)));
                offset += Marshal.ReadInt32(item, 0);
            }
            return new CpuTopology(sets);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private const int CpuSetInformation = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(nint information, uint length, out uint returned, nint process, uint flags);
}
