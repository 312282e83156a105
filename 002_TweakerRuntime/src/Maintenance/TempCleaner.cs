namespace Tweaker.Runtime.Maintenance;

public sealed record TempSize(int Files, long Bytes);

public sealed record TempCleanResult(int Deleted, long FreedBytes, int Skipped);

/// <summary>Temporary files older than a day: the user's temp folder, and Windows' own when elevated.</summary>
public static class TempCleaner
{
    /// <summary>Younger files may belong to an installer or a program still running.</summary>
    public static readonly TimeSpan MinAge = TimeSpan.FromDays(1);

    public static TempSize Measure(bool includeWindowsTemp) => Measure(Folders(includeWindowsTemp), DateTime.UtcNow - MinAge);

    public static TempCleanResult Clean(bool includeWindowsTemp) => Clean(Folders(includeWindowsTemp), DateTime.UtcNow - MinAge);

    internal static TempSize Measure(IEnumerable<string> folders, DateTime olderThanUtc)
    {
        var files = folders.SelectMany(f => Old(f, olderThanUtc)).ToList();
        return new(files.Count, files.Sum(f => f.Length));
    }

    internal static TempCleanResult Clean(IEnumerable<string> folders, DateTime olderThanUtc)
    {
        int deleted = 0, skipped = 0;
        long freed = 0;
        foreach (var file in folders.SelectMany(f => Old(f, olderThanUtc)).ToList())
        {
            try
            {
                var size = file.Length;
                // Opened exclusively and deleted on close: a file another program holds open
                // cannot be opened this way, so it is kept.
                using (new FileStream(file.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                deleted++;
                freed += size;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped++; }
        }
        return new(deleted, freed, skipped);
    }

    private static IEnumerable<string> Folders(bool includeWindowsTemp)
    {
        yield return Path.GetTempPath();
        if (includeWindowsTemp)
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
    }

    private static IEnumerable<FileInfo> Old(string folder, DateTime olderThanUtc) =>
        !Directory.Exists(folder) ? []
        : new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
            })
            .Where(f => f.LastWriteTimeUtc < olderThanUtc);
}
