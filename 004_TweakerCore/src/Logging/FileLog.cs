using System.Globalization;

namespace Tweaker.Core.Logging;

/// <summary>
/// Appends to one file per day (<c>yyyy-MM-dd.log</c>) in a folder. Writes are serialised by a
/// lock; any I/O failure is swallowed, so logging can never take the caller down.
/// </summary>
public sealed class FileLog(string directory, LogLevel minimum) : ILog
{
    private readonly Lock _lock = new();

    public void Debug(string message) => Write(LogLevel.Debug, message, null);
    public void Info(string message) => Write(LogLevel.Info, message, null);
    public void Warn(string message, Exception? exception = null) => Write(LogLevel.Warn, message, exception);
    public void Error(string message, Exception? exception = null) => Write(LogLevel.Error, message, exception);

    private void Write(LogLevel level, string message, Exception? exception)
    {
        if (level < minimum) return;
        var now = DateTime.Now;
        var line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + " " + level.ToString().ToUpperInvariant().PadRight(5) + " " + message
            + (exception is null ? "" : Environment.NewLine + exception)
            + Environment.NewLine;
        try
        {
            using (_lock.EnterScope())
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"), line);
            }
        }
        catch (Exception) { /* logging never throws */ }
    }

    /// <summary>Deletes the log files last written more than <paramref name="age"/> ago. A missing
    /// folder or a locked file is skipped.</summary>
    public static void DeleteOlderThan(string directory, TimeSpan age)
    {
        if (!Directory.Exists(directory)) return;
        var cutoff = DateTime.UtcNow - age;
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*.log"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* in use: next start */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* folder unreadable */ }
    }
}
