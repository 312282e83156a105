using Tweaker.Windows.Processes;

namespace Tweaker.Runtime.Memory;

/// <summary>One process's standing, plus whether a trim is worth offering.</summary>
public sealed record ProcessMemoryClass(ProcessSample Process, Temperature Temperature,
    bool TrimCandidate, string Reason);

/// <summary>The machine's memory, classified from live counters.</summary>
public sealed record MemoryAnalysis
{
    /// <summary>Megabytes of installed memory.</summary>
    public required long TotalMb { get; init; }

    /// <summary>Megabytes of memory immediately available.</summary>
    public required long AvailableMb { get; init; }

    /// <summary>Megabytes of committed memory currently in use.</summary>
    public required long CommitTotalMb { get; init; }

    /// <summary>Megabytes of total commit charge allowed.</summary>
    public required long CommitLimitMb { get; init; }

    /// <summary>Megabytes in the system cache.</summary>
    public required long SystemCacheMb { get; init; }

    /// <summary>Megabytes held in the memory compression store.</summary>
    public required long CompressionStoreMb { get; init; }

    /// <summary>Pages per second entering the working sets from disk.
    /// Null when performance counters are unavailable.</summary>
    public double? PagesInputPerSec { get; init; }

    /// <summary>Page faults per second (all types).
    /// Null when performance counters are unavailable.</summary>
    public double? PageFaultsPerSec { get; init; }

    /// <summary>Overall verdict of the machine's memory pressure.</summary>
    public required PressureLevel Pressure { get; init; }

    /// <summary>A single plain-English sentence stating the machine's state.</summary>
    public required string Verdict { get; init; }

    /// <summary>The running processes, classified.</summary>
    public required IReadOnlyList<ProcessMemoryClass> Processes { get; init; }

    /// <summary>Megabytes of working set held by processes that are trim candidates.</summary>
    public long ReclaimableColdMb =>
        Processes.Where(p => p.TrimCandidate).Sum(static p => p.Process.WorkingSetMb);
}
