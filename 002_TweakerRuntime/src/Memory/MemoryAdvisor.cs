using System.ComponentModel;
using Tweaker.Core.Knowledge;
using Tweaker.Runtime.Games;
using Tweaker.Windows.Processes;

namespace Tweaker.Runtime.Memory;

/// <summary>The outcome of trimming one process.</summary>
public sealed record TrimResult(bool Trimmed, string Message);

/// <summary>
/// Watches memory activity for a while and says how much pressure the machine is under, and which
/// idle background processes could give memory back.
/// </summary>
public sealed class MemoryAdvisor(KnowledgeBase knowledge)
{
    /// <summary>A smaller working set is not worth a trim: the page faults cost more than it frees.</summary>
    public const long MinTrimMb = 100;

    private static readonly ProcessCategory[] Untouchable =
    [
        ProcessCategory.Windows, ProcessCategory.System, ProcessCategory.WindowsComponent, ProcessCategory.Driver,
        ProcessCategory.Antivirus, ProcessCategory.SecurityEssential, ProcessCategory.AntiCheat, ProcessCategory.Game,
    ];

    public MemoryAnalysis Analyze(TimeSpan window, GameSet games)
    {
        using var counters = new PdhSampler(@"\Memory\Pages Input/sec", @"\Memory\Page Faults/sec");
        // Rate counters need a first collection to measure from.
        counters.Collect();
        var processes = new ProcessSampler(knowledge).Sample(window);
        var rates = counters.Collect();
        var memory = SystemMemory.Read();
        var session = processes.FirstOrDefault(p => p.Pid == Environment.ProcessId)?.SessionId;
        var classified = processes
            .Select(p => Classify(p, games, session))
            .OrderByDescending(c => c.Process.WorkingSetMb)
            .ToList();
        var pressure = Pressure(memory.TotalMb, memory.AvailableMb, memory.CommitTotalMb, memory.CommitLimitMb, rates[0]);
        return new MemoryAnalysis
        {
            TotalMb = memory.TotalMb,
            AvailableMb = memory.AvailableMb,
            CommitTotalMb = memory.CommitTotalMb,
            CommitLimitMb = memory.CommitLimitMb,
            SystemCacheMb = memory.SystemCacheMb,
            // The compression store lives in the working set of the Memory Compression process.
            CompressionStoreMb = processes.FirstOrDefault(p => p.Name == "Memory Compression")?.WorkingSetMb ?? 0,
            PagesInputPerSec = rates[0],
            PageFaultsPerSec = rates[1],
            Pressure = pressure,
            Verdict = pressure switch
            {
                PressureLevel.None => "Plenty of memory is free; Windows uses the rest as cache, which is good.",
                PressureLevel.Moderate => "Memory is getting full, but Windows is coping without reading much back from disk.",
                PressureLevel.High => "Memory is short: Windows is reading pages back from disk, which causes stutter.",
                _ => "Memory is nearly exhausted: close programs you do not need, or add memory.",
            },
            Processes = classified,
        };
    }

    /// <summary>Moves the working sets of the trim candidates to the standby list; other processes are left alone.</summary>
    public static IReadOnlyList<TrimResult> Trim(IReadOnlyList<ProcessMemoryClass> processes)
    {
        var results = new List<TrimResult>();
        foreach (var c in processes.Where(c => c.TrimCandidate))
        {
            var p = c.Process;
            try
            {
                if (p.StartTimeUtc is not { } start) throw new InvalidOperationException("its start time is unknown");
                ProcessControl.TrimWorkingSet(p.Pid, start);
                results.Add(new(true, $"{p.Name}: {p.WorkingSetMb:N0} MB moved to standby"));
            }
            catch (Exception e) when (e is ProcessIdentityException or Win32Exception or InvalidOperationException)
            {
                results.Add(new(false, $"{p.Name}: not trimmed, {e.Message}"));
            }
        }
        return results;
    }

    /// <summary>Hot: busy now; Warm: some activity in the window; Cold: none at all.</summary>
    internal static Temperature TemperatureOf(ProcessSample p) =>
        p.CpuPercent >= 1 || p.IoReadKBps + p.IoWriteKBps >= 256 || p.PageFaultsPerSec >= 200 ? Temperature.Hot
        : p.CpuPercent >= 0.05 || p.IoReadKBps + p.IoWriteKBps >= 1 || p.PageFaultsPerSec >= 5 ? Temperature.Warm
        : Temperature.Cold;

    internal static ProcessMemoryClass Classify(ProcessSample p, GameSet games, int? session)
    {
        // Unreadable counters look idle; such a process is never judged Cold.
        var temperature = p.Accessible ? TemperatureOf(p) : Temperature.Warm;
        var reason = !p.Accessible ? "Activity not readable"
            : games.Contains(p) || p.Category == ProcessCategory.Game ? "Game"
            : p.Protected || Untouchable.Contains(p.Category) ? "Windows or security component"
            : p.Pid == Environment.ProcessId || session is not null && p.SessionId != session ? "Not a background app of yours"
            : temperature != Temperature.Cold ? "Recently active"
            : p.WorkingSetMb < MinTrimMb ? "Small working set"
            : null;
        return new(p, temperature, reason is null, reason ?? "Idle, holds memory it is not using");
    }

    internal static PressureLevel Pressure(long totalMb, long availableMb, long commitMb, long commitLimitMb, double? pagesInPerSec)
    {
        var free = totalMb > 0 ? (double)availableMb / totalMb : 1;
        var commit = commitLimitMb > 0 ? (double)commitMb / commitLimitMb : 0;
        var paging = pagesInPerSec ?? 0;
        return free < 0.05 || commit > 0.95 ? PressureLevel.Critical
            : free < 0.10 || commit > 0.90 || paging > 500 && free < 0.20 ? PressureLevel.High
            : free < 0.20 || commit > 0.80 || paging > 100 ? PressureLevel.Moderate
            : PressureLevel.None;
    }
}
