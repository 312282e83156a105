/*
 * Collects candidate game install locations from the registry, Riot's metadata file and a scan of
 * fixed drives, and exposes each probe as a delegate. The System instance wires in the real
 * probes, and because every property is a required init delegate, another instance can swap in any
 * of them. The registry and Riot probes are lazy iterators, so keys and files are only read while
 * a caller enumerates them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Tweaker.Runtime.Games;

/// <summary>The registry / Valorant / FiveM probes feeding the game picker.</summary>
public sealed partial record GameDiscoverySources
{
    /// <summary>The real probe wiring.</summary>
    public static readonly GameDiscoverySources System = new()
    {
        Steam = GameLibrary.Steam,
        Epic = GameLibrary.Epic,
        RockstarGtaFolders = Rockstar,
        UninstallEntries = Uninstall,
        ValorantFolders = Riot,
        FiveMFolder = () => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM"),
    };

    /// <summary>Installed Steam games.</summary>
    public required Func<IEnumerable<InstalledGame>> Steam { get; init; }

    /// <summary>Installed Epic games.</summary>
    public required Func<IEnumerable<InstalledGame>> Epic { get; init; }

    /// <summary>Rockstar GTA V install folders.</summary>
    public required Func<IEnumerable<string>> RockstarGtaFolders { get; init; }

    /// <summary>(display name, install folder) from the Windows Uninstall keys.</summary>
    public required Func<IEnumerable<(string Name, string Folder)>> UninstallEntries { get; init; }

    /// <summary>Valorant install folders (drive roots included).</summary>
    public required Func<IEnumerable<string>> ValorantFolders { get; init; }

    /// <summary>The FiveM folder under LOCALAPPDATA (exists or not).</summary>
    public required Func<string> FiveMFolder { get; init; }

    private static IEnumerable<string> Rockstar()
    {
        // Both registry views are read and results are not de-duplicated, so a folder recorded in
        // both views is yielded twice.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)
                .OpenSubKey(@"SOFTWARE\Rockstar Games");
            // A missing Rockstar key in one view is skipped rather than ending the scan.
            if (root is null) continue;
            foreach (var key in root.GetSubKeyNames()
                         .Where(n => n.StartsWith("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase)))
            {
                using var k = root.OpenSubKey(key);
                // The length check rejects empty values and bare drive roots: "C:\" has length 3
                // and is dropped, while "D:\GTA" is yielded.
                if (k?.GetValue("InstallFolder") is string dir && dir.Length > 3)
                    yield return dir;
            }
        }
    }

    private static IEnumerable<(string Name, string Folder)> Uninstall()
    {
        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (root is null) continue;
            foreach (var name in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(name);
                // Entries without a string DisplayName are skipped even when they have an install
                // location.
                if (k?.GetValue("DisplayName") is not string display) continue;
                // Quotes are stripped after the length check, so "\"C:\Games\X\"" yields
                // C:\Games\X.
                if (k.GetValue("InstallLocation") is string loc && loc.Length > 3)
                    yield return (display, loc.Trim('"'));
            }
        }
    }

    private static IEnumerable<string> Riot()
    {
        // The metadata path is tried first, so its folder comes before the guessed drive paths.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Riot Games\Metadata\valorant.live\valorant.live.product_settings.yaml");
        if (File.Exists(file))
        {
            // Only the first match is used. Trim() also drops a trailing carriage return that the
            // captured rest of the line keeps in CRLF files. For example,
            // product_install_full_path: "C:/Riot Games/VALORANT/live" becomes C:\Riot
            // Games\VALORANT\live.
            var match = InstallPath().Match(File.ReadAllText(file));
            if (match.Success)
                yield return match.Groups[1].Value.Trim().Trim('"').Replace('/', '\\');
        }

        // These paths are guesses built for every fixed, ready drive and may not exist, so callers
        // have to check them.
        foreach (var drive in DriveInfo.GetDrives()
                     .Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            yield return Path.Combine(drive.RootDirectory.FullName, @"Riot Games\VALORANT\live");
    }

    [GeneratedRegex(@"product_install_full_path:\s*(.+)")]
    private static partial Regex InstallPath();
}
