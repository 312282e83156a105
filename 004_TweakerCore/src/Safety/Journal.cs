using System.Text.Json;

namespace Tweaker.Core.Safety;

/// <summary>One line of the audit log.</summary>
public sealed record JournalEntry
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    /// <summary>apply, undo, skip, rollback, conflict, error, or a caller's own code (clean-temp, app-remove...).</summary>
    public required string Operation { get; init; }
    public string? TweakId { get; init; }
    /// <summary>The action involved, in words.</summary>
    public string? Action { get; init; }
    public string? Message { get; init; }
    public bool Success { get; init; } = true;
}

/// <summary>Append-only audit log of every change and operation, one JSON object per line.</summary>
public sealed class Journal(string path)
{
    private static readonly JsonSerializerOptions Line = new(Json.Options) { WriteIndented = false };
    private readonly Lock _lock = new();

    /// <summary>Throws IOException/UnauthorizedAccessException when the file cannot be written.</summary>
    public void Append(JournalEntry entry)
    {
        var line = JsonSerializer.Serialize(entry, Line) + "\n";
        using (_lock.EnterScope())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.AppendAllText(path, line);
        }
    }

    /// <summary>The last <paramref name="count"/> entries, oldest first. Unreadable lines are skipped.</summary>
    public IReadOnlyList<JournalEntry> ReadTail(int count)
    {
        var tail = new Queue<JournalEntry>();
        using (_lock.EnterScope())
        {
            if (!File.Exists(path)) return [];
            foreach (var line in File.ReadLines(path))
            {
                JournalEntry? entry;
                try { entry = string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<JournalEntry>(line, Line); }
                catch (JsonException) { entry = null; }
                if (entry is null) continue;
                tail.Enqueue(entry);
                if (tail.Count > count) tail.Dequeue();
            }
        }
        return tail.ToList();
    }
}
