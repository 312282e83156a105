using Tweaker.Windows.Processes;

namespace Tweaker.Runtime.Games;

/// <summary>The processes that count as games: anything inside a game's folder, or a name the user listed.</summary>
public sealed class GameSet(IEnumerable<string> installDirs, IReadOnlyList<string> customExeNames)
{
    private readonly List<string> _dirs = installDirs.Where(d => !string.IsNullOrWhiteSpace(d))
        .Select(d => d.TrimEnd('\\', '/') + Path.DirectorySeparatorChar).ToList();

    public bool Contains(ProcessSample p) =>
        customExeNames.Any(n => Path.GetFileName(n).Equals(p.Name, StringComparison.OrdinalIgnoreCase))
        || p.Path is { } path && _dirs.Any(d => path.StartsWith(d, StringComparison.OrdinalIgnoreCase));
}
