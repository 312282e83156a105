using Microsoft.Win32;
using Tweaker.Windows;
using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Games;

/// <summary>One line of evidence: a fact about the machine and how it was learned.</summary>
public sealed record InsightFact(string Label, string Value, InsightKind Kind = InsightKind.Neutral, string? Note = null);

/// <summary>One prober's findings.</summary>
public sealed record InsightSection(string Title, string? Source, IReadOnlyList<InsightFact> Facts);

/// <summary>
/// Where to go looking – resolved from the system, but injected, so a prober can be tested against a
/// fake machine instead of this one.
/// </summary>
public sealed record InsightPaths(string Documents, string RoamingAppData, string LocalAppData, string? SteamDir)
{
    /// <summary>The real locations.</summary>
    public static InsightPaths System => new(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        (Platform.ReadValue("HKCU", "Software\\Valve\\Steam", "SteamPath") as string)?.Replace('/', '\\'));
}

/// <summary>Everything a <see cref="GameInsights"/> is allowed to consult.</summary>
public sealed record InsightContext(DisplayMode Display, GpuVendor Vendor, InsightPaths Paths);
