using System.IO;
using Tweaker.Core.Knowledge;
using Tweaker.Windows.Processes;
using static Tweaker.Windows.Processes.ProcessControl;

namespace Tweaker.Runtime.Games;

/// <summary>The process that belongs to an installed game, resolved for the engine.</summary>
/// <param name="Pid">Its process id.</param>
/// <param name="Name">The bare executable name.</param>
/// <param name="Path">Its full image path.</param>
/// <param name="StartTimeUtc">When it started.</param>
/// <param name="InstallDir">The game's folder.</param>
/// <param name="Title">The window title, where there is one.</param>
/// <param name="Source">Where the match came from.</param>
/// <param name="Foreground">Whether the game's window is the one the player is on.</param>
public sealed record RunningGame(int Pid, string Name, string Path, DateTime? StartTimeUtc, string InstallDir, string Title, DetectionSource Source, bool Foreground);

/// <summary>
/// Works out which game, if any, is running from a snapshot of the process list.
/// </summary>
public sealed class GameDetector(IReadOnlyList<InstalledGame> library, KnowledgeBase knowledge, IReadOnlyCollection<string>? userGames = null)
{
    /// <summary>
    /// A process inside a game's folder is not necessarily the game. Helpers that sit beside it only
    /// count when they hold the focus or a real memory footprint; games are well past this.
    /// </summary>
    private const long MinGameWorkingSetMb = 400;

    /// <summary>
    /// Compared by bare file name, ignoring case, so the folder a module loaded from does not
    /// matter.
    /// </summary>
    private static readonly string[] GraphicsModules = ["d3d9.dll", "d3d11.dll", "d3d12.dll", "vulkan-1.dll", "opengl32.dll"];

    /// <summary>
    /// The game most likely to be running right now, or `null` — and null when unsure. A wrong guess
    /// here changes what the machine is optimised for, which is far worse than no guess at all.
    /// </summary>
    public RunningGame? Detect(IReadOnlyList<ProcessSample> processes)
    {
        // Read once, so every candidate is judged against the same foreground window.
        var foreground = Foreground();
        var found = new List<RunningGame>();

        foreach (var p in processes)
        {
            // Processes without an image path or that are protected are skipped, since neither can
            // be placed in a folder or have its modules read.
            if (p.Path is null || p.Protected) continue;

            var known = knowledge.Find(p.Name);
            // Unknown processes pass, as do known games and launchers; anything the knowledge base
            // files under another category never counts.
            if (known is not null and { Category: not (ProcessCategory.Game or ProcessCategory.Launcher) }) continue;

            //A crash reporter or an updater is installed *inside* the game it serves, at a path
            //beneath it, and a launcher's child renderers sit beside it – so matching by path would
            //call "UnityCrashHandler64.exe" the running game. Judge by name before the location.
            if (IsHelper(p.Name)) continue;

            // True only for the process owning the foreground window, so it also waives the memory
            // floor below.
            var focused = foreground?.Pid == p.Pid;

            // A name on the user's own list is taken as it stands, with no memory or focus test,
            // and its folder is where the executable sits.
            if (userGames?.Contains(p.Name, StringComparer.OrdinalIgnoreCase) == true)
                found.Add(new RunningGame(p.Pid, p.Name, p.Path, p.StartTimeUtc, Path.GetDirectoryName(p.Path)!, p.Name, DetectionSource.UserList, focused));
            else if (library.FirstOrDefault(g => g.Executable is not null
                && string.Equals(g.Executable, p.Path, StringComparison.OrdinalIgnoreCase)
                    || p.Path.StartsWith(g.InstallDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) is { } match
                //The directory is the strongest evidence there is – but it is only evidence that the
                //process belongs to the game.
                && (focused || p.WorkingSetMb >= MinGameWorkingSetMb))
                found.Add(new RunningGame(p.Pid, p.Name, p.Path, p.StartTimeUtc, match.InstallDir, match.Name, DetectionSource.Library, focused));
        }

        //A library hit outranks a heuristic one outright – a graphics module settles nothing on its
        //own – then the focused window, then memory.
        if (found.OrderByDescending(c => c.Source != DetectionSource.Heuristic)
                 .ThenByDescending(c => c.Foreground)
                 .ThenByDescending(c => processes.First(p => p.Pid == c.Pid).WorkingSetMb)
                 .FirstOrDefault()
            is { } best)
            return best;

        //The heuristic only answers when the machine is plainly about the window it is showing,
        //and only about a process loaded with a graphics toolkit.
        if (foreground is { CoversMonitor: true }
            && processes.FirstOrDefault(p => p.Pid == foreground.Pid) is { Protected: false } window
            && knowledge.Find(window.Name) is null or { Category: ProcessCategory.Game }
            && GetModules(window.Pid)?.Any(m => GraphicsModules.Contains(Path.GetFileName(m), StringComparer.OrdinalIgnoreCase)) == true)
            return new RunningGame(window.Pid, window.Name, window.Path!, window.StartTimeUtc, Path.GetDirectoryName(window.Path!)!, window.Name, DetectionSource.Heuristic, true);

        // Nothing qualified, so no game is reported rather than a guess.
        return null;
    }

    /// <summary>
    /// Names starting with "FiveM" are helpers, except the one ending in "GTAProcess.exe", which is
    /// the game process itself.
    /// </summary>
    private static bool IsHelper(string name) => name.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) && !name.EndsWith("GTAProcess.exe", StringComparison.OrdinalIgnoreCase)
        || name.Contains("crash", StringComparison.OrdinalIgnoreCase)
        || name.Contains("redist", StringComparison.OrdinalIgnoreCase)
        || name.Contains("setup", StringComparison.OrdinalIgnoreCase)
        || name.Contains("installer", StringComparison.OrdinalIgnoreCase)
        || name.Contains("unins", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("dxsetup", StringComparison.OrdinalIgnoreCase);
}
