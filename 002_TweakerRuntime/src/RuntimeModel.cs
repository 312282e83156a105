/*
 * Records describing a runtime session: each change applied to a process, the session state
 * holding those changes for one game, and the summary of restoring them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Tweaker.Core;

namespace Tweaker.Runtime;

public sealed record RuntimeChange
{
    public required RuntimeChangeKind Kind { get; init; }
    public required int Pid { get; init; }
    public required DateTime? StartTimeUtc { get; init; }
    public required string Name { get; init; }
    public required string Before { get; init; }
    public required string After { get; init; }
}

public sealed record RuntimeSessionState
{
    public required string Game { get; init; }
    public required int GamePid { get; init; }
    public DateTime? GameStartTimeUtc { get; init; }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// Starts empty, and init only blocks replacing the list, so changes can still be appended
    /// later.
    /// </summary>
    public List<RuntimeChange> Changes { get; init; } = [];
}

public sealed record RestoreReport(
    IReadOnlyList<string> Messages, int Restored, int Failed, bool ActiveElsewhere = false)
{
    public static readonly RestoreReport Empty = new([], 0, 0);
    /// <summary>
    /// An ActiveElsewhere report stays incomplete even when Failed is 0.
    /// </summary>
    public bool Complete => Failed == 0 && !ActiveElsewhere;
}
