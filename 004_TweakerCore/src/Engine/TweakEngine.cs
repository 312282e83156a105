/*
 * Detects, assesses, applies, turns off and undoes tweaks, with every machine access going through
 * the handler registry. Apply and TurnOff pass each tweak through Guarded, then Refusal, then
 * Change. Change reads every action under the write lock, records each pending change in the
 * call's snapshot, then writes it and journals it; a failed write triggers RollBack. Undo collects
 * the active snapshot entries newest first, groups them by snapshot and tweak, runs UndoEntry for
 * each group under the same lock, and merges each group into one outcome. The snapshot store,
 * journal and restart tracker are the shared state these paths update.
 */
using Tweaker.Core.Facts;
using Tweaker.Core.Logging;
using Tweaker.Core.Model;
using Tweaker.Core.Safety;

namespace Tweaker.Core.Engine;

/// <summary>
/// Reads, applies, turns off and undoes tweaks. Every machine read and write goes through the
/// handler registry; every write is recorded in a snapshot before it is made and in the journal
/// after. Writes are serialised by one lock; progress callbacks run outside it.
/// </summary>
public sealed class TweakEngine(HandlerRegistry handlers, SnapshotStore snapshots, Journal journal, Func<bool> isElevated,
    ILog log, string windowsBuild, RestartTracker restarts, Func<SnapshotEntry, string?> replayCheck)
{
    /// <summary>
    /// Only the part before the first dot is parsed, so "22631.3007" gives 22631. A value that does
    /// not parse gives 0, and Supported then accepts every Windows range.
    /// </summary>
    private readonly int _build = int.TryParse(windowsBuild.Split('.')[0], out var build) ? build : 0;
    /// <summary>
    /// Held across each read-compare-write in Change and across each undo group, so no other write
    /// can land between reading a Before value and writing over it.
    /// </summary>
    private readonly Lock _write = new();

    /// <summary>
    /// One pending write, with its Before and After read inside the lock; Action is replaced by the
    /// pinned action once it is recorded.
    /// </summary>
    private sealed record Step(TweakAction Action, IActionHandler Handler, string Description, ActionState Before, ActionState After);

    public TweakStatus Detect(TweakDefinition tweak)
    {
        // Windows-managed entries are still read even though the tool does not apply them; other
        // non-applicable entries get no readings.
        if (!tweak.IsApplicableKind && !tweak.IsWindowsManaged) return new(TweakState.NotApplicable, []);
        // Checked before any reading, so the handler lookup in Read never misses; an Unsupported
        // status carries no action readings.
        if (!Supported(tweak) || tweak.Actions.Any(a => handlers.Find(a) is null)) return new(TweakState.Unsupported, []);
        // The Select overload with an index is used, so each ActionStatus.Index matches the
        // action's position.
        var actions = tweak.Actions.Select(Read).ToList();
        // The order matters because an errored read has AtTarget false. For example, with one
        // action at target, one errored and one off target, the result is Unknown, not Partial.
        var state = actions.Count == 0 ? TweakState.Unknown
            : actions.All(a => a.AtTarget) ? TweakState.Applied
            : actions.Any(a => a.Error is not null) ? TweakState.Unknown
            : actions.Any(a => a.AtTarget) ? TweakState.Partial : TweakState.NotApplied;
        return new(state, actions);
    }

    public Assessment Assess(TweakDefinition tweak, SystemFacts facts)
    {
        var status = Detect(tweak);
        // These are the contraindications whose fact holds on this PC; Verdict and Recommended
        // both depend on this list.
        var against = tweak.Contraindications.Where(r => Holds(r, facts)).ToList();
        // Active entries of this tweak across every snapshot; entries already reverted are not
        // included.
        var active = Active(e => e.TweakId == tweak.Id, null).Select(x => x.Entry).ToList();
        var usable = status.State is not (TweakState.NotApplicable or TweakState.Unsupported);
        // An empty RecommendWhen list counts as satisfied, so Recommend alone decides once the
        // other conditions pass.
        var recommended = (tweak.IsApplicableKind || tweak.IsWindowsManaged) && tweak.Recommend && usable && against.Count == 0
                          && tweak.RecommendWhen.All(r => Holds(r, facts));
        // Applied gives true unless a restart is pending. Otherwise a Windows default that covers
        // this PC gives true. A readable, usable state gives false, and Unknown, NotApplicable or
        // Unsupported without an on-by-default rule gives null.
        bool? effective = status.State == TweakState.Applied ? !restarts.IsPending(tweak.Id)
            : tweak.OnByDefaultWhen.Count > 0 && tweak.OnByDefaultWhen.All(r => Holds(r, facts)) ? true
            : usable && status.State != TweakState.Unknown ? false : null;
        // CanTurnOff needs every action to have an inverse. In Verdict the first matching case
        // wins, so a Windows-managed entry or a contraindication outranks Recommended or Already
        // set.
        return new Assessment
        {
            Tweak = tweak,
            Status = status,
            Effective = effective,
            AppliedByUs = active.Any(e => !e.TurnedOff),
            TurnedOffByUs = active.Any(e => e.TurnedOff),
            CanTurnOff = tweak.IsApplicableKind && tweak.Actions.Count > 0 && tweak.Actions.All(a => TweakInverse.Invert(a) is not null),
            Recommended = recommended,
            Contraindications = against,
            Verdict = tweak.IsWindowsManaged ? "Managed in Windows Settings."
                : status.State == TweakState.NotApplicable ? tweak.RejectionReason ?? "Not applied by Tweaker."
                : status.State == TweakState.Unsupported ? "Not supported on this PC."
                : against.Count > 0 ? "Not advised here: " + string.Join("; ", against.Select(r => r.Reason ?? r.Fact))
                : recommended ? "Recommended for this PC."
                : status.State == TweakState.Applied ? "Already set."
                : tweak.Confidence == Confidence.Experimental || tweak.BenchmarkRequired ? "Measure before keeping."
                : "Optional.",
        };
    }

    public (Snapshot? Snapshot, IReadOnlyList<TweakOutcome> Outcomes) Apply(IReadOnlyList<TweakDefinition> tweaks, SystemFacts facts, ApplyOptions? options = null)
    {
        options ??= new ApplyOptions();
        // Passed by ref into every Change, so one Apply call makes at most one snapshot. None is
        // made when every tweak is refused, already set or a dry run.
        Snapshot? snapshot = null;
        var outcomes = new List<TweakOutcome>();
        foreach (var tweak in tweaks)
        {
            // Both progress calls run here, outside the write lock, before and after the guarded
            // work.
            options.Progress?.Invoke(tweak.Id, null);
            // Refusal runs first; exceptions from either step become a Failed outcome, so one
            // tweak's failure does not stop the rest of the list.
            var outcome = Guarded(tweak, () => Refusal(tweak, facts, options) ?? Change(tweak, tweak.Actions, false, options, ref snapshot));
            outcomes.Add(outcome);
            options.Progress?.Invoke(tweak.Id, outcome);
        }
        // The stored copy is fetched again so the result includes the entries added through the
        // store; the local object is the fallback when the store returns nothing.
        return (snapshot is null ? null : snapshots.Get(snapshot.Id) ?? snapshot, outcomes);
    }

    /// <summary>For a tweak set outside the tool: saves the current values and writes the off side.</summary>
    public (Snapshot? Snapshot, TweakOutcome Outcome) TurnOff(TweakDefinition tweak, SystemFacts facts, ApplyOptions? options = null)
    {
        options ??= new ApplyOptions();
        Snapshot? snapshot = null;
        options.Progress?.Invoke(tweak.Id, null);
        var outcome = Guarded(tweak, () =>
        {
            // One inverse per action, in the same order as the tweak's actions.
            var inverses = tweak.Actions.Select(TweakInverse.Invert).ToList();
            // Refused when even one action lacks a single off value, or when the tweak has no
            // actions at all.
            if (!tweak.IsApplicableKind || inverses.Count == 0 || inverses.Any(i => i is null))
                return Refuse(tweak, options, "This setting has no single off value; change it in Windows.");
            // The true flag marks the recorded entries TurnedOff, which Assess reports as
            // TurnedOffByUs.
            return Change(tweak, inverses!, true, options, ref snapshot);
        });
        options.Progress?.Invoke(tweak.Id, outcome);
        return (snapshot is null ? null : snapshots.Get(snapshot.Id) ?? snapshot, outcome);
    }

    /// <summary>Puts back every active change of one tweak, newest first. A value changed elsewhere is
    /// reported as a conflict unless <paramref name="force"/> overwrites it.</summary>
    public IReadOnlyList<TweakOutcome> UndoTweak(string tweakId, bool force = false) =>
        Undo(Active(e => e.TweakId == tweakId, null), force, tweakId);

    /// <summary>
    /// Force is always off here, so any value changed elsewhere is reported as a conflict.
    /// </summary>
    public IReadOnlyList<TweakOutcome> UndoSnapshot(string snapshotId) => Undo(Active(_ => true, snapshotId), false, snapshotId);

    /// <summary>
    /// Passes no id, so an empty history gives an empty list rather than a NothingToUndo outcome.
    /// </summary>
    public IReadOnlyList<TweakOutcome> UndoAll() => Undo(Active(_ => true, null), false, null);

    /// <summary>True when the process is not elevated and an active change to undo needs it.</summary>
    public bool UndoRequiresAdmin(string? tweakId = null, string? snapshotId = null) =>
        !isElevated() && Active(e => tweakId is null || e.TweakId == tweakId, snapshotId)
            .Any(x => handlers.Find(x.Entry.Action) is { } h && NeedsAdmin(h, x.Entry.Action));

    // ---- reading ----

    private bool Supported(TweakDefinition tweak) => tweak.Windows is not { } range || _build == 0 || range.Contains(_build);

    /// <summary>
    /// A fact missing from SystemFacts reaches the rule as null, and the rule decides what that
    /// means.
    /// </summary>
    private static bool Holds(FactRule rule, SystemFacts facts) => rule.Holds(facts.All.GetValueOrDefault(rule.Fact));

    private ActionStatus Read(TweakAction action, int index)
    {
        // Detect has already confirmed that every action has a handler, so this lookup is not
        // null.
        var handler = handlers.Find(action)!;
        // Falls back to the type name so an error thrown by Describe still has a label.
        var description = action.GetType().Name;
        try
        {
            description = handler.Describe(action);
            var current = handler.Read(action);
            var target = handler.Target(action);
            return new(index, description, current, target, current.Matches(target), handler.RequiresAdmin(action));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On any read failure both values are null and AtTarget is false; Detect maps this to
            // Unknown.
            return new(index, description, null, null, false, NeedsAdmin(handler, action), ex.Message);
        }
    }

    private static bool NeedsAdmin(IActionHandler handler, TweakAction action)
    {
        // A handler that throws here is treated as needing admin, so a non-elevated process skips
        // that action instead of trying it.
        try { return handler.RequiresAdmin(action); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return true; }
    }

    /// <summary>Active entries (with their snapshot and index), newest change first.</summary>
    private List<(Snapshot Snapshot, int Index, SnapshotEntry Entry)> Active(Func<SnapshotEntry, bool> match, string? snapshotId) =>
        snapshots.All().Where(s => snapshotId is null || s.Id == snapshotId)
            .OrderByDescending(s => s.CreatedAt)
            .SelectMany(s => s.Entries.Select((e, i) => (Snapshot: s, Index: i, Entry: e))
                .Where(x => !x.Entry.Reverted && match(x.Entry)).Reverse())
            .ToList();

    // ---- applying ----

    private TweakOutcome? Refusal(TweakDefinition tweak, SystemFacts facts, ApplyOptions options)
    {
        // Checks run in a fixed order: kind, Windows build, contraindications unless forced, then
        // experimental unless allowed. The first failing check gives the message.
        if (!tweak.IsApplicableKind)
            return Refuse(tweak, options, tweak.IsWindowsManaged ? "Changed only in Windows Settings." : "Not something Tweaker applies.");
        if (!Supported(tweak))
            return Refuse(tweak, options, $"Not supported on Windows build {_build}.");
        var against = tweak.Contraindications.Where(r => Holds(r, facts)).ToList();
        if (against.Count > 0 && !options.Force)
            return Refuse(tweak, options, "Not advised on this PC: " + string.Join("; ", against.Select(r => r.Reason ?? r.Fact)));
        if (tweak.Confidence == Confidence.Experimental && !options.AllowExperimental)
            return Refuse(tweak, options, "Experimental: apply it only with an A/B measurement.");
        return null;
    }

    private TweakOutcome Refuse(TweakDefinition tweak, ApplyOptions options, string reason)
    {
        // A dry run leaves no journal entry for the refusal.
        if (!options.DryRun) Record("skip", tweak.Id, null, reason, false);
        return new TweakOutcome { TweakId = tweak.Id, Kind = OutcomeKind.RefusedForSafety, Message = reason };
    }

    private TweakOutcome Guarded(TweakDefinition tweak, Func<TweakOutcome> run)
    {
        // Everything except OutOfMemoryException is logged, journaled as an error and turned into
        // Failed.
        try { return run(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Error($"{tweak.Id} failed", ex);
            Record("error", tweak.Id, null, ex.Message, false);
            return new TweakOutcome { TweakId = tweak.Id, Kind = OutcomeKind.Failed, Message = ex.Message };
        }
    }

    /// <summary>Writes the actions not yet at target, each recorded in the call's snapshot first; a failed
    /// write puts back the ones before it.</summary>
    private TweakOutcome Change(TweakDefinition tweak, IReadOnlyList<TweakAction> actions, bool turnOff, ApplyOptions options, ref Snapshot? snapshot)
    {
        // The lock covers both the reads and the writes, so another writer cannot change the
        // Before values.
        using (_write.EnterScope())
        {
            var steps = new List<Step>();
            foreach (var action in actions)
            {
                // Returns before any write, so a missing handler leaves nothing half-applied.
                if (handlers.Find(action) is not { } handler)
                    return new TweakOutcome { TweakId = tweak.Id, Kind = OutcomeKind.Failed, Message = $"No handler for {action.GetType().Name} on this system." };
                var before = handler.Read(action);
                var after = handler.Target(action);
                // Only actions whose current reading differs from the target become steps, which
                // makes applying again a no-op.
                if (!before.Matches(after)) steps.Add(new Step(action, handler, handler.Describe(action), before, after));
            }

            // Built from readings taken before any write, so a dry run and a real run report the
            // same changes.
            var changes = steps.Select(s => new ActionChange(s.Description, s.Before, s.After)).ToList();
            // A dry run reports Applied when something would change and AlreadyCompliant when
            // nothing would.
            if (options.DryRun)
                return new TweakOutcome { TweakId = tweak.Id, Kind = steps.Count == 0 ? OutcomeKind.AlreadyCompliant : OutcomeKind.Applied, Message = "Dry run: nothing was written.", Changes = changes };
            if (steps.Count == 0)
            {
                Record("skip", tweak.Id, null, "already set");
                return new TweakOutcome { TweakId = tweak.Id, Kind = OutcomeKind.AlreadyCompliant };
            }
            // Checked before the snapshot is created, so a tweak refused for admin rights adds no
            // entries.
            if (!isElevated() && steps.Any(s => NeedsAdmin(s.Handler, s.Action)))
            {
                Record("skip", tweak.Id, null, "administrator rights needed", false);
                return new TweakOutcome { TweakId = tweak.Id, Kind = OutcomeKind.RequiresAdmin, Message = "Administrator rights are needed." };
            }

            snapshot ??= snapshots.Create(options.Label);
            var done = new List<(Step Step, int Index)>();
            foreach (var step in steps)
            {
                // The action is pinned before recording, so undo later works on the concrete
                // target chosen now, not one chosen at undo time.
                var pinned = step.Handler.Pin(step.Action);
                // Recorded before writing; the returned index is what RollBack and undo use to
                // mark this entry reverted.
                var index = snapshots.Add(snapshot.Id, new SnapshotEntry
                {
                    TweakId = tweak.Id, TweakName = tweak.Name, Action = pinned, Description = step.Description,
                    Before = step.Before, After = step.After, TurnedOff = turnOff, Restart = tweak.Restart,
                });
                // Added before Write, so a write that fails partway is also checked and put back
                // by RollBack.
                done.Add((step with { Action = pinned }, index));
                try
                {
                    step.Handler.Write(pinned);
                    Record("apply", tweak.Id, step.Description, $"{Show(step.Before)} -> {Show(step.After)}");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    log.Warn($"{tweak.Id}: writing {step.Description} failed, rolling back", ex);
                    Record("error", tweak.Id, step.Description, ex.Message, false);
                    return RollBack(tweak, snapshot.Id, done, ex.Message);
                }
            }

            // Only Reboot and SignOut register a pending restart; the outcome is then
            // PendingRestart rather than Applied.
            var restart = tweak.Restart is RestartRequirement.Reboot or RestartRequirement.SignOut;
            if (restart) restarts.Add(tweak.Id, tweak.Name, undo: false);
            log.Info($"{(turnOff ? "turned off" : "applied")} {tweak.Id} ({steps.Count} change(s), snapshot {snapshot.Id})");
            return new TweakOutcome { TweakId = tweak.Id, Kind = restart ? OutcomeKind.PendingRestart : OutcomeKind.Applied, Changes = changes };
        }
    }

    private TweakOutcome RollBack(TweakDefinition tweak, string snapshotId, List<(Step Step, int Index)> done, string error)
    {
        var stuck = new List<string>();
        // Steps are put back newest first, the reverse of how they were written.
        foreach (var (step, index) in Enumerable.Reverse(done))
        {
            try
            {
                // Restores only when the value moved. The entry is marked reverted either way, so
                // it no longer shows as active.
                if (!step.Handler.Read(step.Action).Matches(step.Before)) step.Handler.Restore(step.Action, step.Before);
                snapshots.MarkReverted(snapshotId, index);
                Record("rollback", tweak.Id, step.Description, $"back to {Show(step.Before)}");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                stuck.Add(step.Description);
                log.Error($"{tweak.Id}: rolling back {step.Description} failed", ex);
                Record("error", tweak.Id, step.Description, "rollback failed: " + ex.Message, false);
            }
        }
        // Steps that could not be put back stay unreverted in the snapshot, which is why the
        // message points to History.
        return stuck.Count == 0
            ? new TweakOutcome { TweakId = tweak.Id, Kind = OutcomeKind.RolledBack, Message = error }
            : new TweakOutcome { TweakId = tweak.Id, Kind = OutcomeKind.Failed, Message = $"{error} Could not put back: {string.Join(", ", stuck)}; undo it from History." };
    }

    // ---- undoing ----

    private IReadOnlyList<TweakOutcome> Undo(List<(Snapshot Snapshot, int Index, SnapshotEntry Entry)> entries, bool force, string? emptyId)
    {
        // Only calls with an id get a NothingToUndo outcome.
        if (entries.Count == 0)
            return emptyId is null ? [] : [new TweakOutcome { TweakId = emptyId, Kind = OutcomeKind.NothingToUndo, Message = "Nothing to undo." }];

        var outcomes = new List<TweakOutcome>();
        // One outcome per tweak within each snapshot, in the order the entries are undone.
        var groups = new List<List<(Snapshot Snapshot, int Index, SnapshotEntry Entry)>>();
        foreach (var x in entries)
        {
            // Entries group only when they are adjacent. For example, snapshot S2 holding [A, A,
            // B] and S1 holding [A] are read as B, A, A, A. That gives the groups [B], [A, A] and
            // [A of S1], so three outcomes.
            if (groups.Count > 0 && groups[^1][0].Snapshot.Id == x.Snapshot.Id && groups[^1][0].Entry.TweakId == x.Entry.TweakId) groups[^1].Add(x);
            else groups.Add([x]);
        }
        foreach (var group in groups)
        {
            var results = new List<(OutcomeKind Kind, string? Message, ActionChange? Change)>();
            // The lock is taken per group and released between groups.
            using (_write.EnterScope())
                foreach (var (snapshot, index, entry) in group) results.Add(UndoEntry(snapshot.Id, index, entry, force));
            var first = group[0].Entry;
            // A restart is tracked only when something was actually written back and some entry in
            // the group needed a reboot or sign-out.
            if (results.Any(r => r.Kind == OutcomeKind.Reverted) && group.Any(x => x.Entry.Restart is RestartRequirement.Reboot or RestartRequirement.SignOut))
                restarts.Add(first.TweakId, first.TweakName ?? first.TweakId, undo: true);
            // Covers every kind UndoEntry returns, so First always finds one. For example, one
            // Reverted and one Conflict merge to Conflict, and AlreadyCompliant wins only when
            // every entry had it.
            OutcomeKind[] worstFirst = [OutcomeKind.Failed, OutcomeKind.RequiresAdmin, OutcomeKind.RefusedForSafety, OutcomeKind.Conflict, OutcomeKind.Reverted, OutcomeKind.AlreadyCompliant];
            var messages = results.Select(r => r.Message).OfType<string>().ToList();
            outcomes.Add(new TweakOutcome
            {
                TweakId = first.TweakId,
                Kind = worstFirst.First(k => results.Any(r => r.Kind == k)),
                Message = messages.Count == 0 ? null : string.Join(" ", messages),
                Changes = results.Select(r => r.Change).OfType<ActionChange>().ToList(),
            });
        }
        return outcomes;
    }

    private (OutcomeKind Kind, string? Message, ActionChange? Change) UndoEntry(string snapshotId, int index, SnapshotEntry entry, bool force)
    {
        // The replay policy is asked first; a non-null reason refuses the entry without reading
        // the machine.
        if (replayCheck(entry) is { } reason)
        {
            Record("skip", entry.TweakId, entry.Description, reason, false);
            return (OutcomeKind.RefusedForSafety, $"{entry.Description}: {reason}", null);
        }
        if (handlers.Find(entry.Action) is not { } handler)
            return (OutcomeKind.Failed, $"{entry.Description}: no handler for {entry.Action.GetType().Name} on this system.", null);
        if (!isElevated() && NeedsAdmin(handler, entry.Action))
        {
            Record("skip", entry.TweakId, entry.Description, "administrator rights needed", false);
            return (OutcomeKind.RequiresAdmin, $"{entry.Description}: administrator rights are needed.", null);
        }
        try
        {
            var current = handler.Read(entry.Action);
            // Already back at the recorded value: nothing is written, and the entry is closed.
            if (current.Matches(entry.Before))
            {
                snapshots.MarkReverted(snapshotId, index);
                Record("undo", entry.TweakId, entry.Description, "already at the previous value");
                return (OutcomeKind.AlreadyCompliant, null, null);
            }
            // The value matches neither the previous value nor what was written, so it was changed
            // elsewhere; force skips this check and overwrites it.
            if (!force && !current.Matches(entry.After))
            {
                Record("conflict", entry.TweakId, entry.Description, $"now {Show(current)}, Tweaker wrote {Show(entry.After)}", false);
                return (OutcomeKind.Conflict, $"{entry.Description}: changed elsewhere to {Show(current)} (Tweaker wrote {Show(entry.After)}).", null);
            }
            // Restored before being marked, so a failed restore leaves the entry active and it can
            // be tried again.
            handler.Restore(entry.Action, entry.Before);
            snapshots.MarkReverted(snapshotId, index);
            Record("undo", entry.TweakId, entry.Description, $"{Show(current)} -> {Show(entry.Before)}");
            log.Info($"undid {entry.TweakId}: {entry.Description}");
            return (OutcomeKind.Reverted, null, new ActionChange(entry.Description, current, entry.Before));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Warn($"undo of {entry.TweakId} failed: {entry.Description}", ex);
            Record("error", entry.TweakId, entry.Description, ex.Message, false);
            return (OutcomeKind.Failed, $"{entry.Description}: {ex.Message}", null);
        }
    }

    /// <summary>
    /// An absent value shows as "not set"; a present value with no data shows as "(set)".
    /// </summary>
    private static string Show(ActionState state) => state.Exists ? state.Data ?? "(set)" : "not set";

    private void Record(string operation, string? tweakId, string? action, string? message, bool success = true)
    {
        // Journal I/O and permission errors are only logged, so a change already written is not
        // reported as failed; other exceptions still propagate.
        try { journal.Append(new JournalEntry { Operation = operation, TweakId = tweakId, Action = action, Message = message, Success = success }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log.Warn("journal write failed", ex); }
    }
}
