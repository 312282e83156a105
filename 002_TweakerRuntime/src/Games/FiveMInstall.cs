using System.Diagnostics;
using System.Globalization;

namespace Tweaker.Runtime.Games;

/// <summary>What FiveM's CitizenFX.ini records: the game build it last ran and the GTA V folder it uses.</summary>
public sealed record FiveMIni(int? SavedBuild, string? GtaPath);

/// <summary>One cache folder of a FiveM install, relative to the install folder.</summary>
public sealed record FiveMCacheArea(string RelativePath, long Bytes, string Description);

public sealed record FiveMCacheResult(int Deleted, long FreedBytes, int Skipped, IReadOnlyList<string> Messages);

/// <summary>A FiveM install (the folder holding FiveM.exe and FiveM.app): its settings and its caches.</summary>
public static class FiveMInstall
{
    /// <summary>Caches FiveM rebuilds by itself; settings, server list, mods and game files are elsewhere.</summary>
    private static readonly (string Path, string Description)[] Temporary =
    [
        (@"FiveM.app\data\cache\browser", "in-game browser cache"),
        (@"FiveM.app\data\cache\subprocess", "helper process cache"),
        (@"FiveM.app\crashes", "crash dumps"),
    ];

    /// <summary>Resources downloaded from servers; each server sends them again on the next join.</summary>
    private static readonly (string Path, string Description)[] ServerDownloads =
    [
        (@"FiveM.app\data\server-cache", "server downloads"),
        (@"FiveM.app\data\server-cache-priv", "server downloads (private)"),
    ];

    public static FiveMIni ReadIni(string fiveMDir)
    {
        var ini = Path.Combine(fiveMDir, "FiveM.app", "CitizenFX.ini");
        var build = GameInsights.ReadIniValue(ini, "SavedBuildNumber");
        var gta = GameInsights.ReadIniValue(ini, "IVPath");
        return new(int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b : null,
            string.IsNullOrWhiteSpace(gta) ? null : gta);
    }

    /// <summary>The process that is the game itself; its name carries the build FiveM runs.</summary>
    public static string GameProcessName(int? savedBuild) =>
        savedBuild is { } b ? $"FiveM_b{b}_GTAProcess.exe" : "FiveM_GTAProcess.exe";

    /// <summary>The cache folders of a level that exist, with their size. Repair includes Temporary.</summary>
    public static IReadOnlyList<FiveMCacheArea> Measure(string installDir, FiveMCacheLevel level) =>
        Areas(level).Select(a => (a, dir: Local(installDir, a.Path)))
            .Where(x => Directory.Exists(x.dir))
            .Select(x => new FiveMCacheArea(x.a.Path, Files(x.dir).Sum(f => f.Length), x.a.Description))
            .ToList();

    /// <summary>Deletes the files of a level's cache folders; files in use are kept. Refuses while FiveM runs.</summary>
    public static FiveMCacheResult Clear(string installDir, FiveMCacheLevel level)
    {
        if (IsRunning())
            throw new InvalidOperationException("FiveM is running. Close FiveM and try again.");
        int deleted = 0, skipped = 0;
        long freed = 0;
        var messages = new List<string>();
        foreach (var (path, _) in Areas(level))
        {
            var dir = Local(installDir, path);
            if (!Directory.Exists(dir)) continue;
            int areaDeleted = 0, areaSkipped = 0;
            long areaFreed = 0;
            foreach (var file in Files(dir).ToList())
            {
                try
                {
                    var size = file.Length;
                    file.Delete();
                    areaDeleted++;
                    areaFreed += size;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { areaSkipped++; }
            }
            // Folders emptied above go as well, deepest first; one still holding a kept file stays.
            foreach (var sub in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                try { if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            messages.Add(areaSkipped == 0 ? $"{path}: {areaDeleted} files removed"
                : $"{path}: {areaDeleted} files removed, {areaSkipped} in use and kept");
            deleted += areaDeleted;
            skipped += areaSkipped;
            freed += areaFreed;
        }
        if (messages.Count == 0) messages.Add("Nothing to remove.");
        return new(deleted, freed, skipped, messages);
    }

    private static IEnumerable<(string Path, string Description)> Areas(FiveMCacheLevel level) =>
        level == FiveMCacheLevel.Repair ? Temporary.Concat(ServerDownloads) : Temporary;

    private static string Local(string installDir, string relative) =>
        Path.Combine([installDir, .. relative.Split('\\')]);

    private static IEnumerable<FileInfo> Files(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });

    /// <summary>FiveM's launcher and every process it starts carry the FiveM prefix.</summary>
    private static bool IsRunning()
    {
        var processes = Process.GetProcesses();
        try { return processes.Any(p => p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)); }
        finally { foreach (var p in processes) p.Dispose(); }
    }
}
