/*
 * View model for the memory page, which samples process activity for five seconds and shows
 * pressure, usage and commit figures. LoadAsync runs the analysis on a background thread, fills
 * Rows and then stores the result in Analysis. The Analysis setter raises change notifications for
 * every derived text, bar and flag. TrimAsync uses that stored analysis: it asks for confirmation,
 * trims, writes a journal entry, reports the outcome and reloads. Trimming is offered only under
 * high or critical pressure when some cold memory can be reclaimed.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Safety;
using Tweaker.Runtime.Games;
using Tweaker.Runtime.Memory;

namespace Tweaker.App.ViewModels;

public sealed class MemoryViewModel : PageViewModel
{
    ICommand? _trimCommand;

    public override string Title => "Memory";
    public override string Icon => "\uE964";
    public override string Group => "System";

    MemoryAnalysis _analysis;
    public MemoryAnalysis Analysis
    {
        get => _analysis;
        private set
        {
            Set(ref _analysis, value);
            // The derived properties have no setters of their own, so each one is announced by
            // name here. A new property computed from Analysis must be added to this list, or
            // bindings to it will not refresh.
            foreach (var name in new[] { nameof(CanTrim), nameof(TrimNote), nameof(Composition), nameof(Commit), nameof(PressureText), nameof(PressureKind), nameof(UsedText), nameof(AvailableText), nameof(CommitText), nameof(TotalText) })
            {
                Raise(name);
            }
        }
    }

    /// <summary>
    /// Needs both conditions: pressure of High or above, and a positive ReclaimableColdMb. A null
    /// Analysis fails the pattern, so nothing can be trimmed before the first load.
    /// </summary>
    public bool CanTrim => Analysis is { Pressure: >= PressureLevel.High, ReclaimableColdMb: > 0 };

    /// <summary>
    /// Explains why trimming is unavailable. Returns null when trimming is possible and also while
    /// Analysis is null, because a null matches only the discard arm.
    /// </summary>
    public string? TrimNote => Analysis switch
    {
        { Pressure: < PressureLevel.High } => "Trim idle processes is offered only under high memory pressure. Right now Windows uses free memory as cache, so trimming would only cause page faults.",
        { Pressure: >= PressureLevel.High, ReclaimableColdMb: <= 0 } => "Memory pressure is high, but no idle background process is large enough to trim. Close programs you do not need.",
        _ => null,
    };

    public string PressureText => Analysis?.Pressure switch
    {
        PressureLevel.None => "No memory pressure",
        PressureLevel.Moderate => "Moderate memory pressure",
        PressureLevel.High => "High memory pressure",
        PressureLevel.Critical => "Critical memory pressure",
        _ => "Measuring",
    };

    public StatusKind PressureKind => Analysis?.Pressure switch
    {
        PressureLevel.None => StatusKind.Positive,
        PressureLevel.Moderate => StatusKind.Neutral,
        PressureLevel.High => StatusKind.Warning,
        PressureLevel.Critical => StatusKind.Fault,
        _ => StatusKind.Off,
    };

    /// <summary>
    /// Used memory is total minus available, for example 16384 − 6144 = 10240 MB.
    /// </summary>
    long Used => Analysis is null ? 0 : Analysis.TotalMb - Analysis.AvailableMb;
    public string UsedText => Gb(Used);
    public string AvailableText => Analysis is null ? "" : Gb(Analysis.AvailableMb);
    public string TotalText => Analysis is null ? "" : Gb(Analysis.TotalMb);
    public string CommitText => Analysis is null ? "" : $"{Gb(Analysis.CommitTotalMb)} of {Gb(Analysis.CommitLimitMb)}";

    public IReadOnlyList<BarSegment> Composition => Analysis is null
        ? Array.Empty<BarSegment>()
        : new[]
        {
            new BarSegment(Used, "Signal", "In use"),
            new BarSegment(Analysis.AvailableMb, "Plate", "Available"),
        };

    /// <summary>
    /// The committed segment turns Amber above 85% of the limit. With a 16000 MB limit and 14000 MB
    /// committed, 14000 &gt; 13600, so it is Amber with a 2000 MB reserve. The reserve is clamped
    /// to zero when commit exceeds the limit.
    /// </summary>
    public IReadOnlyList<BarSegment> Commit => Analysis is null
        ? Array.Empty<BarSegment>()
        : new[]
        {
            new BarSegment(Analysis.CommitTotalMb, Analysis.CommitTotalMb > Analysis.CommitLimitMb * 0.85 ? "Amber" : "Mist", "Committed"),
            new BarSegment(Math.Max(0, Analysis.CommitLimitMb - Analysis.CommitTotalMb), "Plate", "Reserve"),
        };

    /// <summary>
    /// Created lazily on first access. The can-execute check reads CanTrim, so it follows the
    /// current Analysis.
    /// </summary>
    public ICommand TrimCommand => _trimCommand ??= new AsyncCommand(TrimAsync, () => CanTrim);

    public ObservableCollection<MemoryRow> Rows { get; } = new();

    /// <summary>
    /// Converts megabytes to gigabytes with one decimal and invariant culture, for example 1536 →
    /// "1.5 GB".
    /// </summary>
    static string Gb(long mb) => (mb / 1024.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " GB";

    protected override async Task LoadAsync()
    {
        Shell.Progress("Watching memory activity for 5 seconds");
        try
        {
            // The five-second sample runs on the thread pool so the UI stays responsive. The game
            // set combines the install folders of scanned games with the user's configured custom
            // games.
            var result = await Task.Run(() => new MemoryAdvisor(App.Host.Knowledge).Analyze(TimeSpan.FromSeconds(5), new GameSet(GameLibrary.Scan().Select(g => g.InstallDir), App.Host.Config.CustomGames)));
            Rows.Clear();
            // Shows at most the first 40 processes, in the order the analysis returns them.
            foreach (var process in result.Processes.Take(40))
            {
                Rows.Add(new MemoryRow(
                    process.Temperature,
                    process.Temperature switch { Temperature.Hot => "Active", Temperature.Warm => "Occasional", _ => "Idle" },
                    process.Process.Name,
                    process.Process.WorkingSetMb.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                    process.TrimCandidate ? "Can be trimmed" : process.Reason ?? "",
                    process.TrimCandidate));
            }
            // Assigned after Rows is rebuilt. If Analyze throws, the previous Analysis is kept,
            // and the finally block still clears the progress message.
            Analysis = result;
        }
        finally
        {
            Shell.Progress(null);
        }
    }

    async Task TrimAsync()
    {
        // Captured once so the confirmation, the trim and the journal entry all refer to the same
        // snapshot, even if a reload replaces Analysis during the awaits.
        var analysis = Analysis;
        var candidates = analysis.Processes.Where(p => p.TrimCandidate).ToList();
        if (!await Shell.ConfirmAsync("Trim idle processes", "Their memory moves to the standby list and is read back when needed. Only useful under real memory pressure.", $"Trim {analysis.ReclaimableColdMb:N0} MB", false, candidates.Select(c => $"{c.Process.Name}  {c.Process.WorkingSetMb:N0} MB").ToList()))
        {
            return;
        }
        // Runs only after the user confirms. Declining returns without trimming, journaling or
        // reloading.
        var results = await Task.Run(() => MemoryAdvisor.Trim(analysis.Processes));
        var trimmed = results.Count(r => r.Trimmed);
        App.Host.Journal.Append(new JournalEntry { Operation = "memory-trim", Message = $"{trimmed} of {results.Count} processes trimmed, pressure {analysis.Pressure}" });
        // Reports success only when every result was trimmed. An empty result list gives 0 == 0
        // and also counts as success.
        Shell.Report(trimmed == results.Count ? ActivityLevel.Success : ActivityLevel.Warning, trimmed == results.Count ? $"Trimmed {trimmed} processes" : $"Trimmed {trimmed} of {results.Count} processes", results.Select(r => r.Message).ToList());
        // Measures again so the figures reflect memory after the trim.
        await ReloadAsync();
    }
}
