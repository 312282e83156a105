/*
 * Runs a full scan as a fixed sequence of phases: the system scanner's own sub-phases, then
 * startup items, store apps, installed games, per-tweak assessment, per-setting detection and
 * findings. Each phase goes through a local wrapper that checks cancellation, reports progress and
 * turns unexpected exceptions into a ScanFailedException carrying whatever system report exists so
 * far. The done/total counter and the phase index are shared locals that the phases advance in
 * order. The system report is adopted into the host before any later phase runs, and everything is
 * returned as one ScanResult.
 */
using System.Collections.Generic;
using Tweaker.Core;
using Tweaker.Core.Engine;
using Tweaker.Core.Facts;
using Tweaker.Core.Findings;
using Tweaker.Core.Logging;
using Tweaker.Core.Model;
using Tweaker.Runtime.Apps;
using Tweaker.Runtime.Customize;
using Tweaker.Runtime.Games;
using Tweaker.Windows.Scanning;
using Tweaker.Windows.Startup;

namespace Tweaker.Runtime.Scanning;

/// <summary>The full scan: runs every collector in order and reports progress for each phase.</summary>
public sealed class FullScan
{
    private readonly TweakerHost _host;

    /// <summary>The phase names, in the order they run.</summary>
    public static IReadOnlyList<string> Phases { get; } = [.. SystemScanner.Phases,
        "Startup items", "Store apps", "Installed games", "Optimization state", "Customize settings",
        "Findings"];

    /// <summary>For testing the error state: when non-null, the named phase fails.</summary>
    public string? FailAt { get; init; }

    public FullScan(TweakerHost host) => _host = host;


    /// <summary>Run the scan to completion.</summary>
    public ScanResult Run(IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        List<TweakDefinition> tweaks = _host.Catalog.All.ToList();
        IReadOnlyList<CustomSetting> settings = CustomSettings.Current;
        // Total counts one step per system sub-phase, three single-step phases, one per tweak, one
        // per setting and one for findings; with 5 system phases, 40 tweaks and 10 settings that
        // is 5+3+40+10+1 = 59.
        int done = 0, total = SystemScanner.Phases.Count + 3 + tweaks.Count + settings.Count + 1;
        int phase = 0;

        void Tell(string name, string? items = null) =>
            progress?.Report(new ScanProgress(done, total, phase, Phases.Count, name, items));

        // Declared before the wrapper so a later phase's failure can attach the finished system
        // report; it is still null if the system phase itself fails.
        SystemReport? report = null;

        T Phase<T>(string name, Func<T> work)
        {
            ct.ThrowIfCancellationRequested();
            Tell(name);
            try
            {
                if (FailAt == name)
                    throw new IOException("Simulated failure for testing the error state.");
                return work();
            }
            // A CANCELLATION IS NOT A FAILURE, AND MUST NEVER RENDER AS ONE.
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException
                                          and not ScanFailedException)
            {
                throw new ScanFailedException(name, e, report);
            }
        }

        report = Phase("System", () => new SystemScanner().Scan(systemPhase =>
        {
            // During the system scan the phase index drives both the phase number and the done
            // count, so progress advances once per system phase.
            phase = systemPhase;
            done = systemPhase;
            // This simulated failure throws ScanFailedException directly with a null report, which
            // the wrapper's filter lets through unchanged.
            if (FailAt == SystemScanner.Phases[systemPhase])
                throw new ScanFailedException(SystemScanner.Phases[systemPhase],
                    new IOException("Simulated failure (TWEAKER_SCAN_FAIL)."), null);
            Tell(SystemScanner.Phases[systemPhase]);
        }, ct));
        // The callback leaves done at the last sub-phase index, one short of the count, so it is
        // set to the full count here.
        done = SystemScanner.Phases.Count;
        _host.Adopt(report);
        _host.Log.Info("Game Mode registry (diagnostic, not authoritative): AutoGameModeEnabled=" +
            (report.Gaming.AutoGameModeEnabled?.ToString() ?? "absent") +
            ", AllowAutoGameMode=" + (report.Gaming.AllowAutoGameMode?.ToString() ?? "absent"));

        // The phase index continues counting after the system scanner's phases.
        phase = SystemScanner.Phases.Count;
        IReadOnlyList<AutostartEntry> autostart = Phase("Startup items",
            () => new AutostartScanner(_host.Knowledge).Scan());
        done++; phase++;
        IReadOnlyList<DebloatApp> apps = Phase("Store apps",
            () => new DebloatService(_host.Paths, _host.Journal).Scan(ct));
        done++; phase++;
        IReadOnlyList<InstalledGame> games = Phase("Installed games",
            () => GameLibrary.Scan());
        done++; phase++;
        SystemFacts facts = _host.Facts;
        List<Assessment> assessments = new(tweaks.Count);
        // The wrapper needs a return value, hence the dummy 0; done advances per tweak, so
        // progress moves within this phase.
        Phase("Optimization state", () =>
        {
            for (int i = 0; i < tweaks.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                Tell("Optimization state", $"{i + 1} of {tweaks.Count}");
                assessments.Add(_host.Engine.Assess(tweaks[i], facts));
                done++;
            }
            return 0;
        });
        phase++;
        // Keyed by setting Id, so a repeated Id keeps only the last detected state.
        Dictionary<string, int> states = [];
        Phase("Customize settings", () =>
        {
            for (int i = 0; i < settings.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                Tell("Customize settings", $"{i + 1} of {settings.Count}");
                states[settings[i].Id] = CustomSettings.Detect(settings[i], _host.Engine);
                done++;
            }
            return 0;
        });
        phase++;
        IReadOnlyList<Finding> findings = Phase("Findings",
            () => FindingsAnalyzer.Analyze(report, [.. games.Select(g => g.InstallDir)]));
        done++;

        // The closing report forces done to total and points at the last phase, so listeners see
        // completion even if the counter ended short.
        progress?.Report(new ScanProgress(total, total, Phases.Count - 1, Phases.Count, "Complete", null));

        return new ScanResult
        {
            Report = report,
            Assessments = assessments,
            Findings = findings,
            Games = games,
            Autostart = autostart,
            Apps = apps,
            Settings = states,
        };
    }
}
