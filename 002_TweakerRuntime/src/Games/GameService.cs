using System.Diagnostics;

namespace Tweaker.Runtime.Games;

/// <summary>The Games page's operations: which games are here, where, and with which settings.</summary>
/// <param name="sources">Where discovery looks; the real machine when null.</param>
public sealed class GameService(GameStore store, GameDiscoverySources? sources = null)
{
    public GameStore Store { get; } = store;

    /// <summary>
    /// Every known game and every custom one with its state. A known game found for the first time
    /// is stored, so the runtime optimizer (which reads only the store) knows it too.
    /// </summary>
    public IReadOnlyList<GameStatus> Refresh()
    {
        var entries = Store.Load();
        IReadOnlyList<GameInstall>? found = null;
        var result = new List<GameStatus>();
        foreach (var profile in GameProfiles.Known)
        {
            if (entries.FirstOrDefault(e => e.ProfileId == profile.Id) is { } stored)
            {
                result.Add(new(profile, File.Exists(stored.ExecutablePath) ? GameState.Installed : GameState.PathInvalid, stored));
                continue;
            }
            // Discovery reads the launchers once, and only when some game has no entry yet.
            found ??= GameProfiles.Discover(sources);
            if (found.FirstOrDefault(g => g.ProfileId == profile.Id) is { } install)
            {
                var entry = new GameEntry
                {
                    ProfileId = profile.Id, DisplayName = profile.Name, ExecutablePath = install.ExecutablePath,
                    InstallDir = install.InstallDir, Kind = GameEntryKind.Detected, LastValidatedUtc = DateTimeOffset.UtcNow,
                };
                Store.Save(entry);
                result.Add(new(profile, GameState.Installed, entry));
            }
            else result.Add(new(profile, GameState.NotDetected, null));
        }
        foreach (var custom in entries.Where(e => e.Kind == GameEntryKind.Custom))
            result.Add(new(GameProfiles.Custom(custom.ProfileId, custom.DisplayName, custom.ExecutablePath),
                File.Exists(custom.ExecutablePath) ? GameState.Installed : GameState.PathInvalid, custom));
        return result;
    }

    /// <summary>Adds a game no launcher knows. Throws InvalidOperationException with a message for the user.</summary>
    public GameEntry AddCustom(string exePath)
    {
        var full = Path.GetFullPath(exePath);
        if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            throw new InvalidOperationException("Select the game's .exe file.");
        var entries = Store.Load();
        if (entries.FirstOrDefault(e => e.ExecutablePath.Equals(full, StringComparison.OrdinalIgnoreCase)) is { } existing)
            throw new InvalidOperationException($"{existing.DisplayName} is already in your games.");
        var info = FileVersionInfo.GetVersionInfo(full);
        var name = new[] { info.ProductName, info.FileDescription }.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim()
                   ?? Path.GetFileNameWithoutExtension(full);
        // The id comes from the file name; a second game with the same file name gets a number.
        var stem = "custom-" + new string(Path.GetFileNameWithoutExtension(full).ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        var id = stem;
        for (var n = 2; entries.Any(e => e.ProfileId == id); n++) id = $"{stem}-{n}";
        var entry = new GameEntry
        {
            ProfileId = id, DisplayName = name, ExecutablePath = full, InstallDir = Path.GetDirectoryName(full)!,
            Kind = GameEntryKind.Custom, LastValidatedUtc = DateTimeOffset.UtcNow,
        };
        Store.Save(entry);
        return entry;
    }

    /// <summary>Resolves a chosen executable or folder to the profile's executable.</summary>
    public static GameSelection Validate(GameProfile profile, string fileOrFolder)
    {
        var names = string.Join(" or ", profile.ExecutableNames);
        string exe;
        if (Directory.Exists(fileOrFolder))
        {
            // The executable may sit below the chosen folder (CS2 keeps it in game\bin\win64).
            var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true };
            var match = profile.ExecutableNames.Select(n => Directory.EnumerateFiles(fileOrFolder, n, options).FirstOrDefault())
                .FirstOrDefault(f => f is not null);
            if (match is null) return new(false, null, null, null, $"This folder does not contain {names}.");
            exe = match;
        }
        else if (File.Exists(fileOrFolder)) exe = fileOrFolder;
        else return new(false, null, null, null, "The selected path does not exist.");

        var file = Path.GetFileName(exe);
        if (!profile.ExecutableNames.Contains(file, StringComparer.OrdinalIgnoreCase))
            return new(false, null, null, null, $"{profile.Name} is started by {names}, not {file}.");
        var full = Path.GetFullPath(exe);
        var dir = Path.GetDirectoryName(full)!;
        string? warning = null;
        // FiveM runs on the GTA V copy its ini names; a FiveM set up for the other edition is probably the wrong card.
        if (profile.IsFiveM && FiveMInstall.ReadIni(dir).GtaPath is { } gta
            && GameProfiles.EditionOf(gta) is var edition and not GameEdition.None && edition != profile.Edition)
            warning = $"This FiveM is set up for GTA V {edition}, but you chose the {profile.Edition} card.";
        return new(true, full, dir, warning, null);
    }

    /// <summary>Stores a location the user chose; the game's settings are kept.</summary>
    public GameEntry SaveManual(GameProfile profile, GameSelection sel)
    {
        var location = new GameEntry
        {
            ProfileId = profile.Id, DisplayName = profile.Name, ExecutablePath = sel.ExecutablePath!, InstallDir = sel.InstallDir!,
        };
        var entry = (Store.Find(profile.Id) ?? location) with
        {
            ExecutablePath = location.ExecutablePath, InstallDir = location.InstallDir,
            Kind = profile.IsCustom ? GameEntryKind.Custom : GameEntryKind.Manual, LastValidatedUtc = DateTimeOffset.UtcNow,
        };
        Store.Save(entry);
        return entry;
    }

    /// <summary>Stores the game's own settings; from then on they replace the global ones for it.</summary>
    public GameEntry SaveSettings(GameEntry entry, GameSettings settings)
    {
        var saved = (Store.Find(entry.ProfileId) ?? entry) with { Settings = settings, SettingsSaved = true };
        Store.Save(saved);
        return saved;
    }

    /// <summary>
    /// The entry a running process belongs to: its executable, or else the deepest install folder
    /// holding it (FiveM's game process runs from below FiveM's folder, not as FiveM.exe).
    /// </summary>
    public static GameEntry? Match(IReadOnlyList<GameEntry> entries, string? processPath)
    {
        if (string.IsNullOrEmpty(processPath)) return null;
        return entries.FirstOrDefault(e => e.ExecutablePath.Equals(processPath, StringComparison.OrdinalIgnoreCase))
            ?? entries.Where(e => processPath.StartsWith(e.InstallDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                      .MaxBy(e => e.InstallDir.Length);
    }
}
