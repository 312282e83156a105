using System.Runtime.InteropServices;
using Tweaker.Windows.Native;

namespace Tweaker.Windows.Processes;

public sealed record MemorySnapshot(long TotalMb, long AvailableMb, long CommitTotalMb, long CommitLimitMb, long SystemCacheMb);

/// <summary>installed memory and commit, the denominators every "how much memory does this cost" verdict needs. Raw bytes would make a developer say 1048576 MB.</summary>
public static class SystemMemory
{
    /// <summary>
    /// Every value is whole Mb, rounded down.
    /// </summary>
    public static MemorySnapshot Read()
    {
        // dwLength has to be set to the struct size before the call.
        var status = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        NativeMethods.GlobalMemoryStatusEx(ref status);
        NativeMethods.GetPerformanceInfo(out var perf, (uint)Marshal.SizeOf<NativeMethods.PERFORMANCE_INFORMATION>());
        long page = (long)perf.PageSize;
        // Performance info counts in pages, so 262144 pages of 4096 bytes give 1024 Mb.
        long Mb(nuint pages) => (long)pages * page / 1024 / 1024;
        return new MemorySnapshot(
            (long)(status.ullTotalPhys / 1024 / 1024),
            (long)(status.ullAvailPhys / 1024 / 1024),
            Mb(perf.CommitTotal), Mb(perf.CommitLimit), Mb(perf.SystemCache));
    }
}
