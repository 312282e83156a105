namespace Tweaker.Core.Knowledge;

/// <summary>
/// The built-in knowledge about processes, overlay modules and proxy DLLs. Immutable once built,
/// so one instance is shared by every reader.
/// </summary>
public sealed partial class KnowledgeBase
{
    private readonly Dictionary<string, KnownProcess> _processes;

    private KnowledgeBase(IEnumerable<KnownProcess> processes, IReadOnlyList<OverlaySignature> overlays, IEnumerable<string> proxyDlls)
    {
        _processes = processes.ToDictionary(p => Key(p.Name), StringComparer.OrdinalIgnoreCase);
        Overlays = overlays;
        ProxyDlls = new HashSet<string>(proxyDlls, StringComparer.OrdinalIgnoreCase);
    }

    public static KnowledgeBase LoadBuiltIn() => new(BuiltInProcesses, BuiltInOverlays, BuiltInProxyDlls);

    /// <summary>Module signatures of overlays, capture hooks and injectors.</summary>
    public IReadOnlyList<OverlaySignature> Overlays { get; }

    /// <summary>System DLL file names a game folder should not supply; compared ignoring case.</summary>
    public IReadOnlySet<string> ProxyDlls { get; }

    /// <summary>The entry for a process name, given with or without ".exe", ignoring case; null when unknown.</summary>
    public KnownProcess? Find(string processName) => _processes.GetValueOrDefault(Key(processName));

    private static string Key(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
}
