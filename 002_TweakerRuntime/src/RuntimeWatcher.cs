using Tweaker.Runtime.Games;
using Tweaker.Windows.Processes;

namespace Tweaker.Runtime;

/// <summary>
/// Runs the watcher inside the desktop app. The app hands its own cancellation
/// to <see cref="RunAsync"/>; whatever ends the loop calls <see cref="Stop"/>,
/// which restores the open session. A tick already in flight when the loop ends
/// runs to its own boundary first, and then finds the session already restored.
/// </summary>
public sealed class RuntimeWatcher
{
	private readonly TweakerHost _host;
	private RuntimeConfig _config;
	private GameDetector _detector;
	private readonly List<InstalledGame> _library;
	private readonly ProcessSampler _sampler;
	private readonly OverlayDetector _overlays;
	private string? _lastHeuristic;
	private (int Pid, DateTime? Created)? _refused;
	private IReadOnlyList<GameEntry> _games;

	/// <summary>One tick holds this; restoring may not run while one is in flight.</summary>
	private readonly Lock _gate = new Lock();

	public RunningGame? CurrentGame { get; private set; }
	public RuntimeSession? Session { get; private set; }
	public DateTime LastTickUtc { get; private set; } = DateTime.UtcNow;

	public event Action<RunningGame, OverlayReport>? GameStarted;
	public event Action<RunningGame, RestoreReport>? GameEnded;
	public event Action<IReadOnlyList<RuntimeChange>>? ChangesApplied;
	public event Action<RunningGame>? HeuristicCandidate;
	public event Action<Exception>? Error;

	public RuntimeWatcher(TweakerHost host, RuntimeConfig config)
	{
		_host = host;
		_config = config;

		// Entries whose executable no longer exists are left out.
		_games = host.GameStore.Load().Where(g => File.Exists(g.ExecutablePath)).ToList();
		_library = GameLibrary.Scan(null).ToList();
		LibrarySize = _library.Count + _games.Count;

		_topology = CpuTopology.Read();
		_detector = DetectorFor(_games);
		_sampler = new ProcessSampler(host.Knowledge);
		_overlays = new OverlayDetector(host.Knowledge);
	}

	public int LibrarySize { get; }

	/// <summary>A detector over the scanned libraries plus the stored games.</summary>
	private GameDetector DetectorFor(IEnumerable<GameEntry> games) => new(_library.Concat(games.Select(g =>
		new InstalledGame(g.DisplayName, "MITAREL Tweaker", g.InstallDir, g.ExecutablePath, g.ProfileId))).ToList(),
		_host.Knowledge, _config.CustomGames);

	private readonly CpuTopology _topology;

	/// <summary>
	/// One sample and one decision. Detection reuses that same sample, so it can
	/// never see a different process list than the check for the game's end.
	/// </summary>
	public void Tick()
	{
		using var _ = _gate.EnterScope();
		TickCore();
		LastTickUtc = DateTime.UtcNow;
	}

	/// <summary>
	/// Changes the options and applies the result <em>now</em>, under the same
	/// gate <see cref="Tick"/> holds. Applying on the next tick instead would
	/// leave a window after the switch in which the old rules still applied.
	/// </summary>
	public RestoreReport UpdateConfig(RuntimeConfig config)
	{
		using var _ = _gate.EnterScope();
		_config = config;
		return Session?.UseConfig(config) ?? RestoreReport.Empty;
	}

	private void TickCore()
	{
		try
		{
			// The same sample serves the end check, detection and refresh, so one tick never sees
			// two process lists.
			var samples = _sampler.Sample(TimeSpan.FromMilliseconds(500));
			var current = CurrentGame;
			// A game counts as still running only while both its pid and its start time match, so
			// a reused pid after exit ends the session.
			if (current is not null
				&& !samples.Any(p => p.Pid == current.Pid && p.StartTimeUtc == current.StartTimeUtc))
			{
				// Restoring and clearing run before the event, so a handler already sees no
				// session and no current game.
				var ended = Session?.End() ?? RestoreReport.Empty;
				Session = null; CurrentGame = null;
				GameEnded?.Invoke(current, ended);
				return;
			}

			if (CurrentGame is null)
			{
				var detected = _detector.Detect(samples);
				// Heuristic hits never open a session; they are only announced as candidates
				// below.
				if (detected is not null && detected.Source != DetectionSource.Heuristic
					&& _refused != (detected.Pid, detected.StartTimeUtc))
				{
					var report = _config.InspectGameModules
						? _overlays.Inspect(detected.Pid, samples)
						: new OverlayReport { Pid = detected.Pid, Inspectable = false };
					RuntimeSession opened;
					try { opened = RuntimeSession.Begin(detected, samples, _host.Paths, _host.Knowledge,
						_config, _host.Journal, _host.Log, SettingsFor(detected), _topology); }
					catch
					{
						// The same unreadable process would otherwise reject the open
						// on every tick while it keeps running.
						_refused = (detected.Pid, detected.StartTimeUtc);
						// Rethrown so the outer handler logs it and raises Error; the session and
						// current game stay null.
						throw;
					}
					Session = opened;
					CurrentGame = detected;
					GameStarted?.Invoke(detected, report);
					// Begin may apply changes at once; handlers hear of them only when there are
					// any.
					if (Session.State.Changes.Count > 0)
						ChangesApplied?.Invoke(Session.State.Changes.ToList());
					return;
				}

				// Each heuristic name is announced once in a row; the same name again stays silent
				// until another name is seen.
				if (detected is not null && detected.Source == DetectionSource.Heuristic
					&& detected.Name != _lastHeuristic)
				{
					_lastHeuristic = detected.Name;
					HeuristicCandidate?.Invoke(detected);
				}
			}
			else
			{
				// Only changes appended by this refresh are reported, counted from the length
				// before it.
				var before = Session!.State.Changes.Count;
				Session.Refresh(CurrentGame, samples);
				if (Session.State.Changes.Count > before)
					ChangesApplied?.Invoke(Session.State.Changes.Skip(before).ToList());
			}
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			_host.Log.Error("RuntimeWatcher.Tick", ex);
			Error?.Invoke(ex);
		}
	}

	public void ReloadGames()
	{
		// The store is read outside the gate so a slow load cannot hold up a tick; only the swap
		// is guarded. The detector is rebuilt too, so a game added or moved is detected.
		var games = _host.GameStore.Load().Where(g => File.Exists(g.ExecutablePath)).ToList();
		var detector = DetectorFor(games);
		using (_gate.EnterScope()) { _games = games; _detector = detector; }
	}

	internal GameSettings? SettingsFor(RunningGame game)
	{
		var entry = GameService.Match(_games, game.Path);
		return entry is { SettingsSaved: true } ? entry.Settings : null;
	}

	/// <summary>
	/// Drives the loop. Whatever ends it — the token being cancelled or an
	/// exception — ends here with <see cref="Stop"/>, which restores the open
	/// session. The tick is awaited so a pass that is mid-write has finished
	/// before anything undoes it.
	/// </summary>
	public async Task RunAsync(CancellationToken ct)
	{
		try
		{
			while (!ct.IsCancellationRequested)
			{
				// Awaited rather than fired, so the next delay and the final Stop never overlap a
				// tick.
				await Task.Run(Tick, CancellationToken.None);
				try { await Task.Delay(TimeSpan.FromSeconds(_config.PollSeconds), ct); }
				catch (OperationCanceledException) { return; }
			}
		}
		finally
		{
			Stop();
		}
	}

	/// <summary>
	/// Restores the open session, if any, and clears it. Idempotent: a second
	/// call finds <see cref="Session"/> already null and restores nothing, so
	/// callers need not know whether another call already ran.
	/// </summary>
	public RestoreReport Stop()
	{
		using var _ = _gate.EnterScope();
		return StopCore();
	}

	/// <remarks>Runs under the gate, so it never competes with a pass that is
	/// writing inside the engine.</remarks>
	private RestoreReport StopCore()
	{
		var ended = CurrentGame;
		var report = Session?.End() ?? RestoreReport.Empty;
		Session = null; CurrentGame = null;
		// No event without a game, so a repeated Stop stays silent.
		if (ended is not null) GameEnded?.Invoke(ended, report);
		return report;
	}
}
