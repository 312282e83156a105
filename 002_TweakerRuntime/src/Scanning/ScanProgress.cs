using Tweaker.Windows.Scanning;
using Tweaker.Windows.Startup;

namespace Tweaker.Runtime.Scanning;

/// <summary>
/// One progress beat from a running scan: how much of the queue is done, the phase it is in
/// now, and how many phases there are. <see cref="PhaseIndex"/> is which phase this beat
/// belongs to, <see cref="Phase"/> its name.
/// </summary>
public sealed record ScanProgress(
    int Completed,
    int Total,
    int PhaseIndex,
    int PhaseCount,
    string Phase,
    string? PhaseItems)
{
    /// <summary>Progress through the whole queue, 0 to 1.</summary>
    public double Fraction => Total == 0 ? 0 : (double)Completed / Total;
}

/// <summary>
/// One completed scan: the system report plus the derived layers produced from it.
/// </summary>
public sealed record ScanResult
{
    /// <summary>
    /// Every other member has a default and may be left empty; only the report must be supplied.
    /// </summary>
    public required SystemReport Report { get; init; }

    /// <summary>The tweak table, assessed against this machine.</summary>
    public IReadOnlyList<Core.Engine.Assessment> Assessments { get; init; } = [];

    /// <summary>The evaluated findings.</summary>
    public IReadOnlyList<Core.Findings.Finding> Findings { get; init; } = [];

    /// <summary>The games found on this machine.</summary>
    public IReadOnlyList<Games.InstalledGame> Games { get; init; } = [];

    /// <summary>Autostart entries found on this machine.</summary>
    public IReadOnlyList<AutostartEntry> Autostart { get; init; } = [];

    /// <summary>The Debloat catalog, with each app's machine state attached.</summary>
    public IReadOnlyList<Apps.DebloatApp> Apps { get; init; } = [];

    /// <summary>Setting values read while scanning, keyed by setting id.</summary>
    public IReadOnlyDictionary<string, int> Settings { get; init; } =
        new Dictionary<string, int>();

    /// <summary>
    /// Defaults to local time at construction, so a result built without this set is stamped with
    /// the moment it was created rather than when scanning ended.
    /// </summary>
    public DateTimeOffset FinishedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>How many tweaks are recommended and not applied.</summary>
    public int Recommendations => Assessments.Count(a => a.Recommended && a.Status.State != Core.Engine.TweakState.Applied);
}

/// <summary>A scan that produced nothing usable. <see cref="Partial"/> still carries the
/// report.</summary>
public sealed class ScanFailedException(string phase, Exception inner, SystemReport? partial)
    : Exception($"The scan failed during {phase}: {inner.Message}", inner)
{
    public string Phase { get; } = phase;
    public SystemReport? Partial { get; } = partial;
}
