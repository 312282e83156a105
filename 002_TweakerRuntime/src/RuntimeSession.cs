using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Tweaker.Core.Knowledge;
using Tweaker.Core.Logging;
using Tweaker.Core.Safety;
using Tweaker.Runtime.Games;
using Tweaker.Windows.Processes;

namespace Tweaker.Runtime;

/// <summary>
/// One run of the runtime optimizer. Everything is changed while the game runs; everything changed is
/// undone when the run ends, or, if Tweaker died, at the next startup. Every change is recorded in the
/// session file before it is made, and a value is only changed when it still holds what Tweaker expects.
/// </summary>
public sealed class RuntimeSession
{
    private readonly AppPaths _paths;
    private readonly KnowledgeBase _knowledge;
    private RuntimeConfig _config;
    private readonly Journal _journal;
    private readonly ILog _log;
    private readonly RuntimeSessionState _state;

    private SessionLock? _lock;
    private GameSettings? _game;

    /// <summary>
    /// Read once per process. Tweaker's login session doesn't change while it runs.
    /// </summary>
    private static readonly int CurrentSession = Process.GetCurrentProcess().SessionId;

    public RuntimeSessionState State => _state;

    private RuntimeSession(AppPaths paths, KnowledgeBase knowledge, RuntimeConfig config, Journal journal,
        ILog log, RuntimeSessionState state, SessionLock sessionLock)
    {
        _paths = paths;
        _knowledge = knowledge;
        _config = config;
        _journal = journal;
        _log = log;
        _state = state;
        _lock = sessionLock;
    }

    /// <summary>
    /// Starts a run: recovers whatever a crashed run left in place, raises the game's priority class and
    /// QoS as configured, optionally limits it to its performance cores, and puts known background work
    /// into efficiency mode.
    /// </summary>
    public static RuntimeSession Begin(RunningGame game, IReadOnlyList<ProcessSample> processes,
        AppPaths paths, KnowledgeBase knowledge, RuntimeConfig config, Journal journal, ILog log,
        GameSettings? gameSettings = null, CpuTopology? topology = null)
    {
        // The lock is taken before the session file is read, so two Tweaker instances can never
        // restore or overwrite the same record.
        var sessionLock = SessionLock.TryAcquire(paths)
            ?? throw new InvalidOperationException("Another Tweaker window or command is already running the runtime optimizer.");
        RuntimeSession? session = null;
        try
        {
            var recovered = new List<RuntimeChange>();
            // Load returns null for a missing file, and also for a damaged one, which it has
            // already moved aside.
            var previous = Load(paths, log);
            if (previous is not null)
            {
                // A crashed run's changes are still in place and belong to processes that may have exited.
                var (report, remaining) = Restore(previous, log);
                SafeJournal(journal, log, "runtime-recover", previous.Game, report);
                // Leftovers that couldn't be restored are carried into the new session, so this
                // run's End retries them.
                recovered.AddRange(remaining);
            }

            session = new RuntimeSession(paths, knowledge, config, journal, log,
                new RuntimeSessionState { Game = game.Title, GamePid = game.Pid, GameStartTimeUtc = game.StartTimeUtc, Changes = recovered },
                sessionLock);
            // Saved before any new change, so recovered leftovers are not lost if a step below
            // crashes.
            session.Persist();
            journal.Append(new JournalEntry { Operation = "runtime-begin", Message = $"{game.Title} (PID {game.Pid}, {game.Source})" });

            session._game = gameSettings;
            // Per-game settings, when present, replace the global options entirely. Without them
            // only the Above Normal switch applies.
            uint? priority = gameSettings is null
                ? (config.GamePriorityAboveNormal ? 0x00008000u : null)   // ABOVE_NORMAL_PRIORITY_CLASS
                : gameSettings.Priority switch
                {
                    GamePriority.AboveNormal => 0x00008000u,              // ABOVE_NORMAL_PRIORITY_CLASS
                    GamePriority.High => 0x00000080u,                     // HIGH_PRIORITY_CLASS
                    _ => null,
                };
            if (priority is { } pc)
                session.RaiseGamePriority(game, pc);
            if (gameSettings is null ? config.GameHighQos : gameSettings.Cpu == CpuScheduling.PreferPerformanceCores)
                session.RaiseGameQos(game.Pid, game.Name, game.StartTimeUtc);
            // Limiting to performance cores only makes sense on a hybrid CPU with performance
            // sets. Otherwise nothing is recorded.
            if (gameSettings?.Cpu == CpuScheduling.PerformanceCoresOnly && topology is not null && topology.IsHybrid)
                session.LimitToPerformanceCores(game, topology.PerformanceSetIds);
            session.ApplyToBackground(game, processes);
            return session;
        }
        catch
        {
            // Once the session exists, End undoes whatever was already applied and releases the
            // lock. Before that, only the lock has to go.
            if (session is not null)
                session.End();
            else
                sessionLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Applies changed settings immediately. EcoQoS changes the new settings no longer call for are put
    /// back; everything else already in place is left alone until the run ends.
    /// </summary>
    public RestoreReport UseConfig(RuntimeConfig config)
    {
        _config = config;
        var highQos = _game is null ? config.GameHighQos : _game.Cpu == CpuScheduling.PreferPerformanceCores;
        if (highQos)
            RaiseGameQos(_state.GamePid, _state.Game, _state.GameStartTimeUtc);
        // Game QoS is released when high QoS is no longer wanted. Background EcoQoS is released
        // when background efficiency is off or the process is now on the never-touch list.
        var release = _state.Changes
            .Where(c => c.Kind == RuntimeChangeKind.EcoQos
                && (c.Pid == _state.GamePid
                    ? !highQos
                    : !BackgroundEfficiency
                      || config.NeverTouch.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
            .ToList();
        if (release.Count == 0)
            return RestoreReport.Empty;
        // Restore runs on a copy holding just the released records, so the session's other changes
        // are left in place.
        var (report, remaining) = Restore(_state with { Changes = release }, _log);
        // Only records that were actually put back leave the session. Those Restore kept (process
        // unreachable or unidentifiable) stay tracked until the run ends.
        _state.Changes.RemoveAll(c => release.Contains(c) && !remaining.Contains(c));
        Persist();
        return report;
    }

    /// <summary>Re-examines the system; called periodically while a game runs.</summary>
    public void Refresh(RunningGame game, IReadOnlyList<ProcessSample> processes) =>
        ApplyToBackground(game, processes);

    /// <summary>
    /// Per-game settings take precedence over the global EcoQoS option.
    /// </summary>
    private bool BackgroundEfficiency => _game?.BackgroundEfficiency ?? _config.EcoQosBackground;

    private bool Has(int pid, DateTime? start, RuntimeChangeKind kind) =>
        _state.Changes.Any(c => c.Pid == pid && c.StartTimeUtc == start && c.Kind == kind);

    private void ApplyToBackground(RunningGame game, IReadOnlyList<ProcessSample> processes)
    {
        foreach (var p in processes)
        {
            // The game, Tweaker itself, processes in other login sessions and protected processes
            // are never changed.
            if (p.Pid == game.Pid || p.Pid == Environment.ProcessId || p.SessionId != CurrentSession || p.Protected)
                continue;
            // Without a start time a process can't be told apart from a later one reusing its PID,
            // so it is left alone.
            if (p.StartTimeUtc is null || _config.NeverTouch.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                continue;
            // Helpers inside the game's install folder count as part of the game.
            if (game.InstallDir is not null && p.Path?.StartsWith(game.InstallDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == true)
                continue;
            var known = _knowledge.Find(p.Name);
            // Antivirus, browsers, drivers, system and background categories are never changed
            // here. The browser EcoQoS option below only covers processes marked optional.
            if (known?.Category is ProcessCategory.Antivirus or ProcessCategory.Browser
                or ProcessCategory.Driver or ProcessCategory.System or ProcessCategory.Background)
                continue;
            var start = p.StartTimeUtc.Value;

            // Suspension wins over every other change for a listed process.
            if (_config.SuspendWhileGaming.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Refresh runs repeatedly, so each process gets each kind of change at most once
                // per start time.
                if (!Has(p.Pid, start, RuntimeChangeKind.Suspend))
                    Change(RuntimeChangeKind.Suspend, p, "running", "suspended",
                        () => ProcessControl.Suspend(p.Pid, start));
            }
            else if (known?.EcoQos == true || _config.EcoQosBrowsers && known?.EcoQosOptional == true
                || _config.ExtraEcoQos.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (BackgroundEfficiency && !Has(p.Pid, start, RuntimeChangeKind.EcoQos))
                {
                    var before = ProcessControl.GetEcoQos(p.Pid);
                    // A process already in Eco, or one whose state can't be read, is skipped. This
                    // keeps every recorded Before a value that restores to something real.
                    if (before is not (EcoQosState.Eco or EcoQosState.Unknown))
                        Change(RuntimeChangeKind.EcoQos, p, before.ToString(), "Eco",
                            () => ProcessControl.SetEcoQos(p.Pid, start, EcoQosState.Eco),
                            () => ProcessControl.GetEcoQos(p.Pid) == EcoQosState.Eco);
                }
                if (_game?.BackgroundGuard == true)
                {
                    // Normal background work drops to Below Normal priority and low memory priority
                    // while the game runs.
                    if (!Has(p.Pid, start, RuntimeChangeKind.Priority)
                        && ProcessControl.GetPriority(p.Pid) == 0x00000020u)          // NORMAL_PRIORITY_CLASS
                        Change(RuntimeChangeKind.Priority, p,
                            0x00000020u.ToString(),
                            0x00004000u.ToString(),                                    // BELOW_NORMAL_PRIORITY_CLASS
                            () => ProcessControl.SetPriority(p.Pid, start, 0x00004000u),
                            () => ProcessControl.GetPriority(p.Pid) == 0x00004000u);
                    if (!Has(p.Pid, start, RuntimeChangeKind.MemoryPriority)
                        && ProcessControl.GetMemoryPriority(p.Pid) == 5)
                        Change(RuntimeChangeKind.MemoryPriority, p, "5", "2",
                            () => ProcessControl.SetMemoryPriority(p.Pid, start, 2),
                            () => ProcessControl.GetMemoryPriority(p.Pid) == 2);
                }
            }
        }
    }

    /// <summary>
    /// Asks Windows to run the game at high QoS. A priority class leaves EcoQoS to Windows, so ordinary
    /// ABOVE_NORMAL/HIGH can still land on efficiency cores. This is taken back at the end like every
    /// other change.
    /// </summary>
    private void RaiseGameQos(int pid, string name, DateTime? startUtc)
    {
        if (startUtc is not { } start)
            return;
        if (Has(pid, start, RuntimeChangeKind.EcoQos))
            return;
        // Only a game whose QoS Windows manages is raised, so the recorded Before is always
        // SystemManaged. IsReplayable accepts that value on the way back.
        if (ProcessControl.GetEcoQos(pid) != EcoQosState.SystemManaged)
            return;
        var p = new ProcessSample { Pid = pid, Name = name, StartTimeUtc = start };
        Change(RuntimeChangeKind.EcoQos, p, "SystemManaged", "High",
            () => ProcessControl.SetEcoQos(pid, start, EcoQosState.High),
            () => ProcessControl.GetEcoQos(pid) == EcoQosState.High);
    }

    private void RaiseGamePriority(RunningGame game, uint priority)
    {
        // Only High and Above Normal are applied. Only a game still at Normal is raised, because
        // that is the single Before IsReplayable accepts for priority.
        if (game.StartTimeUtc is not { } start || priority is not (0x00000080u or 0x00008000u))
            return;
        if (ProcessControl.GetPriority(game.Pid) != 0x00000020u)                         // NORMAL_PRIORITY_CLASS
            return;
        var p = new ProcessSample { Pid = game.Pid, Name = game.Name, StartTimeUtc = start };
        Change(RuntimeChangeKind.Priority, p,
            0x00000020u.ToString(), priority.ToString(),
            () => ProcessControl.SetPriority(game.Pid, start, priority),
            () => ProcessControl.GetPriority(game.Pid) == priority);
    }

    private void LimitToPerformanceCores(RunningGame game, IReadOnlyList<uint> performanceSets)
    {
        if (game.StartTimeUtc is not { } start || performanceSets.Count == 0)
            return;
        // Only a process with no default CPU sets of its own is limited. Restore clears the sets
        // to empty, so this precondition is what makes clearing equal to putting the original
        // back.
        if (ProcessControl.GetDefaultCpuSets(game.Pid) is not { Count: 0 })
            return;
        var p = new ProcessSample { Pid = game.Pid, Name = game.Name, StartTimeUtc = start };
        // A sorted copy, so the recorded value and the check afterwards compare the same list.
        var wanted = performanceSets.OrderBy(x => x).ToList();
        Change(RuntimeChangeKind.CpuSets, p, "none", string.Join(",", wanted),
            () => ProcessControl.SetDefaultCpuSets(game.Pid, start, wanted),
            () => ProcessControl.GetDefaultCpuSets(game.Pid) is { } now && now.OrderBy(x => x).SequenceEqual(wanted));
    }

    /// <summary>
    /// Sets one value and records both halves of it before doing anything else, so a crash between the
    /// change and the record cannot leave an untracked setting. <paramref name="verify"/> reads the
    /// value back: a request that didn't take effect is rolled back rather than claimed as done.
    /// </summary>
    private void Change(RuntimeChangeKind kind, ProcessSample p, string before, string after,
        Action apply, Func<bool>? verify = null)
    {
        var record = new RuntimeChange
        {
            Kind = kind, Pid = p.Pid, StartTimeUtc = p.StartTimeUtc, Name = p.Name, Before = before, After = after,
        };
        // The record is written to disk before apply runs. After a crash mid-change the setting is
        // still known and gets restored at the next start.
        _state.Changes.Add(record);
        Persist();
        try
        {
            apply();
            if (verify is not null && !verify())
            {
                // The kernel accepted the request but the value didn't move. Undo it now, and keep the
                // record only if that too failed, so shutdown and the next start will pick it up again.
                var revert = _state with { Changes = [record] };
                // The record survives only if undoing the unconfirmed change also failed.
                if (Restore(revert, _log).remaining.Count == 0)
                    _state.Changes.Remove(record);
                Persist();
                _log.Warn($"runtime {kind} {p.Name} ({p.Pid}): {after} was not confirmed by Windows; restored");
                return;
            }
            _log.Info($"runtime {kind} {p.Name} ({p.Pid}): {before} -> {after}");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // apply threw, so the value is taken as unchanged and the record is dropped rather
            // than restored later.
            _state.Changes.Remove(record);
            Persist();
            _log.Debug($"runtime {kind} {p.Name} ({p.Pid}) skipped: {e.Message}");
        }
    }

    /// <summary>
    /// Ends the run and puts everything back. A change that can't be put back now - its process is
    /// running but won't answer - is kept in the session file so the next start tries again; only a
    /// process that no longer exists is accepted as done.
    /// </summary>
    public RestoreReport End()
    {
        // After End or SimulateCrash there is nothing left to undo, so a second call is harmless.
        if (_lock is null)
            return RestoreReport.Empty;
        try
        {
            var (report, remaining) = Restore(_state, _log);
            SafeJournal(_journal, _log, "runtime-end", _state.Game, report);
            // The lock is still held here, so no other instance can read the file while it is
            // rewritten or deleted.
            Finish(_paths, _state, remaining);
            return report;
        }
        finally
        {
            _lock.Dispose(); // closing the lock file also deletes it (see SessionLock)
            _lock = null;
        }
    }

    /// <summary>Recovery at startup when a previous run didn't end (crash, task kill).</summary>
    public static RestoreReport? Recover(AppPaths paths, Journal journal, ILog log)
    {
        if (!File.Exists(paths.RuntimeSession))
            return null;
        // If another instance holds the lock, its live session is left untouched instead of being
        // undone underneath it.
        using var sessionLock = SessionLock.TryAcquire(paths);
        if (sessionLock is null)
            return new RestoreReport(["The runtime optimizer is running in another Tweaker window; its session was left alone."], 0, 0, ActiveElsewhere: true);
        var state = Load(paths, log);
        // A file that failed to parse has already been moved aside by Load, so there is nothing to
        // restore.
        if (state is null)
            return null;
        var (report, remaining) = Restore(state, log);
        SafeJournal(journal, log, "runtime-recover", state.Game, report);
        Finish(paths, state, remaining);
        return report;
    }

    /// <summary>
    /// Test hook: lets go of the session (so its changes seem abandoned) without making the next Begin in
    /// the same process think another session is running. In real use the process exits instead.
    /// </summary>
    internal void SimulateCrash()
    {
        _lock?.Dispose();
        _lock = null;
    }

    private static (RestoreReport report, List<RuntimeChange> remaining) Restore(
        RuntimeSessionState state, ILog log)
    {
        var done = new List<string>();
        var remaining = new List<RuntimeChange>();
        var restored = 0;
        // Newest first: a change stacks on the one before it.
        foreach (var c in state.Changes.Reverse<RuntimeChange>())
        {
            var identity = ProcessControl.Identify(c.Pid, c.StartTimeUtc);
            // A reused PID means a different process now holds it. Its settings aren't ours, so
            // the record counts as done. An ended process has no session left for IsReplayable to
            // check, so this comes first.
            if (identity is ProcessControl.Identity.Gone or ProcessControl.Identity.Reused)
            {
                done.Add($"{c.Name} ({c.Pid}): process ended, nothing to restore");
                continue;
            }
            if (!IsReplayable(c))
            {
                // The session file is plain JSON on the user's disk; a record that doesn't match what
                // Tweaker writes is not acted on.
                done.Add($"{c.Name} ({c.Pid}): not a change Tweaker makes; ignored");
                log.Warn($"runtime restore ignored an invalid record: {c.Kind} {c.Name} ({c.Pid}) before={c.Before}");
                continue;
            }
            if (identity == ProcessControl.Identity.Unknown)
            {
                // We can't tell whether this is still our process, so don't touch it; keep the record
                // for the next recovery instead of treating it as ended.
                done.Add($"{c.Name} ({c.Pid}): could not check the process; kept for the next recovery");
                // Changes are walked newest first, so inserting at the front keeps the remaining
                // records in their original order. The next restore can then again undo them
                // newest first.
                remaining.Insert(0, c);
                continue;
            }
            try
            {
                // IsReplayable already rejected records without a start time, so the value is
                // present here.
                var start = c.StartTimeUtc!.Value;
                switch (c.Kind)
                {
                    case RuntimeChangeKind.EcoQos:
                        ProcessControl.SetEcoQos(c.Pid, start, Enum.Parse<EcoQosState>(c.Before));
                        break;
                    case RuntimeChangeKind.Priority:
                        ProcessControl.SetPriority(c.Pid, start, uint.Parse(c.Before));
                        break;
                    case RuntimeChangeKind.Suspend:
                        ProcessControl.Resume(c.Pid, start);
                        break;
                    case RuntimeChangeKind.CpuSets:
                        // Clears the process's default CPU sets again.
                        ProcessControl.SetDefaultCpuSets(c.Pid, start, []);
                        break;
                    case RuntimeChangeKind.MemoryPriority:
                        ProcessControl.SetMemoryPriority(c.Pid, start, uint.Parse(c.Before, CultureInfo.InvariantCulture));
                        break;
                }
                done.Add($"{c.Name} ({c.Pid}): {c.Kind} → {c.Before}");
                restored++;
            }
            catch (ProcessIdentityException)
            {
                done.Add($"{c.Name} ({c.Pid}): process ended, nothing to restore");
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Still there but not answering. Keep it for the next recovery rather than forgetting
                // that this setting is ours to restore.
                done.Add($"{c.Name} ({c.Pid}): restore failed: {e.Message}");
                log.Warn($"runtime restore {c.Name} failed", e);
                remaining.Insert(0, c);
            }
        }
        return (new RestoreReport(done, restored, remaining.Count, ActiveElsewhere: false), remaining);
    }

    /// <summary>
    /// An edited or wrong session file must not be able to steer the kernel. A record is acted on only
    /// when its Before value is what Tweaker records for the kind, it has a start time, and the process
    /// is in the same login session as Tweaker.
    /// </summary>
    internal static bool IsReplayable(RuntimeChange c) =>
        c.Kind switch
        {
            RuntimeChangeKind.EcoQos => c.Before is nameof(EcoQosState.SystemManaged) or nameof(EcoQosState.High),
            RuntimeChangeKind.Priority => c.Before == 0x00000020u.ToString(CultureInfo.InvariantCulture),
            RuntimeChangeKind.Suspend => true,
            RuntimeChangeKind.CpuSets => c.Before == "none",
            RuntimeChangeKind.MemoryPriority => c.Before == 5u.ToString(CultureInfo.InvariantCulture),
            _ => false,
        } && c.StartTimeUtc is not null
            && ProcessControl.SessionOf(c.Pid) is { } s
            && s == CurrentSession;

    /// <summary>Records what is still unresolved; deletes the file once nothing is left to get back.</summary>
    private static void Finish(AppPaths paths, RuntimeSessionState state, List<RuntimeChange> remaining)
    {
        // Deleted only when nothing is outstanding. Otherwise only the unresolved records are kept
        // for the next start.
        if (remaining.Count == 0)
            File.Delete(paths.RuntimeSession);
        else
            Write(paths, state with { Changes = remaining });
    }

    private static void SafeJournal(Journal journal, ILog log, string op, string game, RestoreReport report)
    {
        // Failed counts records kept for the next recovery. Ignored and ended ones are not
        // failures.
        var message = report.Failed == 0
            ? $"{game}: {report.Restored} change(s) restored"
            : $"{game}: {report.Restored} change(s) restored, {report.Failed} not restored (kept for the next recovery)";
        try
        {
            journal.Append(new JournalEntry
            {
                Operation = op,
                Success = report.Failed == 0,
                Message = message,
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Error($"journal write failed: {message}", e);
        }
    }

    private static RuntimeSessionState? Load(AppPaths paths, ILog log)
    {
        if (!File.Exists(paths.RuntimeSession))
            return null;
        try
        {
            return JsonSerializer.Deserialize<RuntimeSessionState>(File.ReadAllText(paths.RuntimeSession), Core.Json.Options);
        }
        catch (JsonException e)
        {
            // Don't delete it (it describes changes still in place); move it aside so a human can look.
            var corrupt = $"{paths.RuntimeSession}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Move(paths.RuntimeSession, corrupt);
            log.Error($"runtime session file could not be read; kept as {corrupt}, nothing restored from it", e);
            return null;
        }
    }

    private void Persist() => Write(_paths, _state);

    private static void Write(AppPaths paths, RuntimeSessionState state)
    {
        // Write-then-move so a crash can't leave a half-written file behind - that's the exact
        // situation where the session file matters most.
        var tmp = paths.RuntimeSession + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Core.Json.Options));
        // The replace happens in a single move, so readers see either the old file or the new one,
        // never a partial write.
        File.Move(tmp, paths.RuntimeSession, overwrite: true);
    }

    /// <summary>
    /// Exclusive hold on the session, by keeping the lock file open with no sharing: there is exactly one
    /// owner, and the OS lets go if the process dies, so the lock can't go stale. The file is deleted when
    /// it is closed.
    /// </summary>
    private sealed class SessionLock : IDisposable
    {
        private readonly FileStream _stream;

        private SessionLock(FileStream stream) => _stream = stream;

        public static SessionLock? TryAcquire(AppPaths paths)
        {
            try
            {
                // FileShare.None makes a second open fail with IOException, which reads as "held
                // elsewhere". DeleteOnClose removes the file when the holder closes it or its
                // process ends.
                return new SessionLock(new FileStream(paths.RuntimeSession + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose));
            }
            catch (IOException)
            {
                // Any IOException, including one that doesn't come from sharing, is reported as
                // the lock being taken.
                return null;
            }
        }

        public void Dispose() => _stream.Dispose();
    }
}
