/*
 * Builds a list of installed games by running five independent scanners, each reading a launcher's
 * manifests, registry keys or folder layout, and then merging their results. Scan runs each
 * scanner inside a guard that turns the listed I/O, access, JSON, format and platform exceptions
 * into a warning tagged with the source, so one broken launcher does not stop the others. The
 * scanners are lazy iterators, so their file and registry work happens only while Scan enumerates
 * them. Merged entries are deduplicated by install directory and sorted by name, and Steam
 * manifests are read through the Vdf parser.
 */
using Microsoft.Win32;
using System.Text.Json;
using Tweaker.Windows;

namespace Tweaker.Runtime.Games;

/// <summary>Discovers installed games across launchers (Steam, Epic, GOG, Xbox, Windows).</summary>
public static class GameLibrary
{
    public static IReadOnlyList<InstalledGame> Scan(ICollection<string>? warnings = null)
    {
        var games = new List<InstalledGame>();
        // Because the scanners are iterators, their exceptions surface inside AddRange during
        // enumeration, which is why the enumeration itself sits inside the try. Exception types
        // not listed in the filter still propagate to the caller.
        void Add(string source, Action action)
        {
            try { action(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException or PlatformNotSupportedException)
            { warnings?.Add($"{source}: {e.Message}"); }
        }
        Add("Steam", () => games.AddRange(Steam()));
        Add("Epic", () => games.AddRange(Epic()));
        Add("GOG", () => games.AddRange(Gog()));
        Add("Xbox", () => games.AddRange(Xbox()));
        Add("GameConfigStore", () => games.AddRange(GameConfigStore()));
        // Entries with the same install directory collapse to one, ignoring case and a trailing
        // backslash, so C:\Games\Foo and c:\games\foo\ match. OrderBy is stable, so a launcher
        // entry beats a GameConfigStore "Windows" entry, and among launchers the one scanned first
        // wins (Steam, then Epic, GOG, Xbox).
        return games
            .GroupBy(g => g.InstallDir.TrimEnd('\\'), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(x => x.Source == "Windows" ? 1 : 0).First())
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IEnumerable<InstalledGame> Steam()
    {
        var root = Platform.ReadValue("HKCU", @"Software\Valve\Steam", "SteamPath") as string;
        if (root is null) yield break;
        root = root.Replace('/', '\\');
        // The Steam root is always treated as a library; extra library paths from
        // libraryfolders.vdf are appended, and duplicates are removed case-insensitively before
        // scanning.
        var libraries = new List<string> { root };

        var libFile = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (File.Exists(libFile))
        {
            var parsed = Vdf.Parse(File.ReadAllText(libFile));
            foreach (var lib in parsed.Children("libraryfolders"))
                if (lib.Value.Get("path") is { } p)
                    libraries.Add(p.Replace(@"\\", @"\"));
        }

        foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                var doc = Vdf.Parse(File.ReadAllText(manifest)).Node("AppState");
                var installDir = doc?.Get("installdir");
                var name = doc?.Get("name");
                if (installDir is null || name is null) continue;
                // Manifests whose names start with these prefixes are skipped.
                if (name.StartsWith("Steamworks Common", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase)) continue;
                // The install path is library\steamapps\common\installdir; the app id comes from
                // the manifest and may be null.
                yield return new InstalledGame(name, "Steam", Path.Combine(apps, "common", installDir), null, doc!.Get("appid"));
            }
        }
    }

    public static IEnumerable<InstalledGame> Epic()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Epic\EpicGamesLauncher\Data\Manifests");
        if (!Directory.Exists(dir)) yield break;
        foreach (var item in Directory.EnumerateFiles(dir, "*.item"))
        {
            var m = JsonSerializer.Deserialize<EpicManifest>(File.ReadAllText(item), Core.Json.Options);
            // Manifests without an install location, or flagged as incomplete, are skipped; the
            // name falls back to AppName, then to "?".
            if (m?.InstallLocation is null || m.BIsIncompleteInstall == true) continue;
            yield return new InstalledGame(m.DisplayName ?? m.AppName ?? "?", "Epic", m.InstallLocation,
                m.LaunchExecutable is null ? null : Path.Combine(m.InstallLocation, m.LaunchExecutable), m.AppName);
        }
    }

    private sealed record EpicManifest(string? DisplayName, string? InstallLocation, string? LaunchExecutable,
        string? AppName, bool? BIsIncompleteInstall);

    private static IEnumerable<InstalledGame> Gog()
    {
        // GOG keys are read from the 32-bit view of HKLM; each subkey name becomes the game's Id
        // and its fallback name.
        using var games = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                                     .OpenSubKey(@"SOFTWARE\GOG.com\Games");
        if (games is null) yield break;
        foreach (var id in games.GetSubKeyNames())
        {
            using var sub = games.OpenSubKey(id);
            if (sub?.GetValue("path") is not string path) continue;
            yield return new InstalledGame(sub.GetValue("gameName") as string ?? id, "GOG", path,
                sub.GetValue("exe") as string, id);
        }
    }

    private static IEnumerable<InstalledGame> Xbox()
    {
        // Only ready fixed drives are checked for a root XboxGames folder; the GameSave folder is
        // skipped, and a game's Content subfolder is preferred as its install dir.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            var xbox = Path.Combine(drive.RootDirectory.FullName, "XboxGames");
            if (!Directory.Exists(xbox)) continue;
            foreach (var game in Directory.EnumerateDirectories(xbox))
            {
                var name = Path.GetFileName(game);
                if (name.Equals("GameSave", StringComparison.OrdinalIgnoreCase)) continue;
                var content = Path.Combine(game, "Content");
                yield return new InstalledGame(name, "Xbox", Directory.Exists(content) ? content : game, null);
            }
        }
    }

    private static IEnumerable<InstalledGame> GameConfigStore()
    {
        using var children = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).OpenSubKey(@"System\GameConfigStore\Children");
        if (children is null) yield break;
        foreach (var id in children.GetSubKeyNames())
        {
            using var sub = children.OpenSubKey(id);
            // An entry needs a string exe path of at least four characters, and executables under
            // the Windows directory are skipped. The exe's folder becomes the install dir, so
            // these entries can overlap launcher entries and then lose in Scan's deduplication.
            if (sub?.GetValue("MatchedExeFullPath") is not string exe || exe.Length < 4) continue;
            var dir = Path.GetDirectoryName(exe);
            if (dir is null) continue;
            if (dir.StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
                continue;
            yield return new InstalledGame(Path.GetFileNameWithoutExtension(exe), "Windows", dir, exe, id);
        }
    }
}

public sealed record InstalledGame(string Name, string Source, string InstallDir, string? Executable = null, string? Id = null);
