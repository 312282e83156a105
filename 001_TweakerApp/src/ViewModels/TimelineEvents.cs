/*
 * Display models for the change timeline. Each event holds a timestamp, title, glyph, active flag
 * and before/after value changes, and may be linked to a removed Store app. Days group events
 * under a title.
 */
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Safety;
using Tweaker.Runtime.Apps;

namespace Tweaker.App.ViewModels;

public sealed record TimelineChange(string Description, string Before, string After);

/// <summary>One thing that changed, already phrased for a person.</summary>
public sealed class TimelineEvent(string id, DateTimeOffset at, string title, string glyph, bool active, IReadOnlyList<TimelineChange> changes, bool isApp = false, RemovedApp? app = null) : ObservableObject
{
    public string Id { get; } = id;
    public DateTimeOffset At { get; } = at;
    /// <summary>
    /// Converts to local time and formats it as 24-hour hours and minutes.
    /// </summary>
    public string Time => At.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public string Title { get; } = title;
    public string Glyph { get; } = glyph;
    public bool Active { get; } = active;
    /// <summary>
    /// App events read Removed or Restored, and other events read Active or Undone.
    /// </summary>
    public string StateText => Active ? (IsApp ? "Removed" : "Active") : (IsApp ? "Restored" : "Undone");
    public StatusKind StateKind => Active ? StatusKind.Positive : StatusKind.Off;
    public IReadOnlyList<TimelineChange> Changes { get; } = changes;
    public bool HasChanges => Changes.Count > 0;
    /// <summary>
    /// App events show fixed text. A single change shows "Before → After", and any other count
    /// shows a number, including "0 values changed" when the list is empty.
    /// </summary>
    public string Summary => IsApp ? "Store app removed for your account" : Changes.Count == 1 ? $"{Changes[0].Before}  →  {Changes[0].After}" : $"{Changes.Count} values changed";

    public bool IsApp { get; } = isApp;
    public RemovedApp? App { get; } = app;
    /// <summary>
    /// Undo is offered only while the event is still active.
    /// </summary>
    public bool CanUndo => Active;
    public string UndoText => IsApp ? "Restore" : "Undo";

    bool _expanded;
    public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value); }
}

/// <summary>One calendar day of events.</summary>
public sealed class TimelineDay(string title, IReadOnlyList<TimelineEvent> events)
{
    public string Title { get; } = title;
    public IReadOnlyList<TimelineEvent> Events { get; } = events;
}
