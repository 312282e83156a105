using System.Diagnostics;
using Tweaker.Core.Knowledge;

namespace Tweaker.Windows.Processes;

/// <summary>one process observation, raw counters folded into per second rates</summary>
public sealed record ProcessSample
{
    public required int Pid { get; init; }
    public required string Name { get; init; }
    /// <summary>the image path, null when it cannot be read (protected processes, kernel, MemCompression)</summary>
    public string? Path { get; init; }
    /// <summary>0 is the kernel session, which decides systemness</summary>
    public int SessionId { get; init; }
    public DateTime? StartTimeUtc { get; init; }
    /// <summary>working set in Mb</summary>
    public long WorkingSetMb { get; init; }
    /// <summary>private (committed) in Mb</summary>
    public long PrivateMb { get; init; }
    /// <summary>0..100 of the whole machine, all cores together are 100</summary>
    public double CpuPercent { get; init; }
    public double IoReadKBps { get; init; }
    public double IoWriteKBps { get; init; }
    public double PageFaultsPerSec { get; init; }
    public ProcessCategory Category { get; init; }
    public string? Product { get; init; }
    /// <summary>known as protected, or an unknown session 0 process, a cleaner must not touch it by name</summary>
    public bool Protected { get; init; }
    /// <summary>every counter was readable, the rates are trustworthy</summary>
    public bool Accessible { get; init; }
}

/// <summary>two snapshots of every process, the difference of CPU time and I/O counters over the elapsed clock is the rate. One snapshot alone can only show totals, every triage tool that claims CPU% from a single read is lying.</summary>
public sealed class ProcessSampler
{
    /// <summary>
    /// Supplies category, product and protection for known names.
    /// </summary>
    private readonly KnowledgeBase _knowledge;

    public ProcessSampler(KnowledgeBase knowledge) => _knowledge = knowledge;

    public IReadOnlyList<ProcessSample> Sample(TimeSpan interval)
    {
        var first = Capture();
        // The stopwatch is measured, not the requested interval, so a sleep that runs long does
        // not inflate the rates.
        var clock = Stopwatch.StartNew();
        Thread.Sleep(interval);
        var second = Capture();
        var seconds = clock.Elapsed.TotalSeconds;
        var cores = Environment.ProcessorCount;
        var currentSession = Process.GetCurrentProcess().SessionId;

        var samples = new List<ProcessSample>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Only processes that exist in the second capture are reported; one that started
                // after it is skipped.
                if (!second.TryGetValue(process.Id, out var now)) continue;
                var before = first.GetValueOrDefault(process.Id);
                // A pid reused between the two captures shows up as a different start time, and
                // its rates stay 0 rather than mixing two processes.
                var same = before is not null && before.Start == now.Start;

                // Pids 0 and 4 and the Registry and Memory Compression processes have no image
                // file, so no ".exe" is appended to their names.
                var name = process.Id switch
                {
                    0 => "Idle",
                    <= 4 => process.ProcessName,
                    _ when process.ProcessName is "Registry" or "Memory Compression" => process.ProcessName,
                    _ => process.ProcessName + ".exe",
                };
                // Memory Compression is looked up under a second key when its own name has no
                // entry.
                var known = _knowledge.Find(name) ?? (process.ProcessName == "Memory Compression" ? _knowledge.Find("memcompression") : null);

                // Both stay 0 when the process exits before its memory can be read.
                long memory = 0, committed = 0;
                try
                {
                    memory = process.WorkingSet64 / 1024 / 1024;
                    committed = process.PrivateMemorySize64 / 1024 / 1024;
                }
                catch (InvalidOperationException)
                {
                    // process exited between enumeration and the memory query
                }

                samples.Add(new ProcessSample
                {
                    Pid = process.Id,
                    Name = name,
                    Path = now.Path,
                    SessionId = process.SessionId,
                    StartTimeUtc = now.Start,
                    WorkingSetMb = memory,
                    PrivateMb = committed,
                    CpuPercent = same && now.Ok ? 100.0 * (now.CpuTicks - before!.CpuTicks) / TimeSpan.TicksPerSecond / seconds / cores : 0,
                    IoReadKBps = same && now.Ok ? (now.ReadBytes - before!.ReadBytes) / 1024.0 / seconds : 0,
                    IoWriteKBps = same && now.Ok ? (now.WriteBytes - before!.WriteBytes) / 1024.0 / seconds : 0,
                    PageFaultsPerSec = same && now.Ok ? (now.Faults - before!.Faults) / seconds : 0,
                    // an unknown process in session 0 belongs to windows, unless this tool runs in session 0 itself
                    Category = known?.Category ?? (process.SessionId == 0 && currentSession != 0 ? ProcessCategory.Windows : ProcessCategory.Unknown),
                    Product = known?.Product,
                    Protected = known?.Protected ?? process.SessionId == 0,
                    Accessible = now.Ok,
                });
            }
        }
        return samples;
    }

    /// <summary>
    /// Ok is false when the counters could not be read; the other fields are then all zero or null.
    /// </summary>
    private sealed record Raw(long CpuTicks, ulong ReadBytes, ulong WriteBytes, uint Faults, DateTime? Start, string? Path, bool Ok);

    /// <summary>
    /// Keyed by pid, so a later pid overwrites an earlier one in the same enumeration.
    /// </summary>
    private static Dictionary<int, Raw> Capture()
    {
        var result = new Dictionary<int, Raw>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var counters = ProcessControl.ReadCounters(process.Id);
                result[process.Id] = counters is not null
                    ? new Raw(counters.CpuTicks, counters.ReadBytes, counters.WriteBytes, counters.PageFaults, counters.StartUtc, counters.Path, true)
                    : new Raw(0, 0, 0, 0, null, null, false);
            }
        }
        return result;
    }
}
