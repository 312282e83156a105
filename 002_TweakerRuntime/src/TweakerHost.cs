using Tweaker.Core.Benchmark;
using Tweaker.Core.Catalog;
using Tweaker.Core.Engine;
using Tweaker.Core.Facts;
using Tweaker.Core.Knowledge;
using Tweaker.Core.Logging;
using Tweaker.Core.Safety;
using Tweaker.Runtime.Games;
using Tweaker.Windows;
using Tweaker.Windows.Handlers;
using Tweaker.Windows.Scanning;

namespace Tweaker.Runtime;

/// <summary>
/// Everything the app shares: paths, the log, the journal, the catalogue, and a
/// single engine. Every write path goes through this one instance, so the
/// per-key locking in the journal and snapshot store actually serialises
/// anything.
/// </summary>
public sealed class TweakerHost
{
	public AppPaths Paths { get; }
	public ILog Log { get; }
	public Journal Journal { get; }
	public SnapshotStore Snapshots { get; }
	public ExperimentStore Experiments { get; }
	public RestartTracker Restarts { get; }
	public TweakCatalog Catalog { get; }
	public KnowledgeBase Knowledge { get; }
	public GameStore GameStore { get; }

	private SystemReport? _report;
	private SystemFacts? _facts;
	private TweakEngine? _engine;
	private readonly Lock _lock = new Lock();

	public bool Elevated { get; } = Platform.IsElevated();

	public TweakerHost(string? root = null)
	{
		Paths = new AppPaths(root);
		Log = new FileLog(Paths.Logs, LogLevel.Info);
		// Log files older than thirty days are removed on every start.
		FileLog.DeleteOlderThan(Paths.Logs, TimeSpan.FromDays(30));
		Journal = new Journal(Paths.Journal);
		Snapshots = new SnapshotStore(Paths.Snapshots);
		Experiments = new ExperimentStore(Paths.Experiments);
		Restarts = new RestartTracker(Paths.RestartPending);
		GameStore = new GameStore(Paths.Games, Log);
		// The catalogue and the knowledge base are compiled in.
		Catalog = TweakCatalog.LoadBuiltIn();
		Knowledge = KnowledgeBase.LoadBuiltIn();
	}

	/// <summary>
	/// The current report. The scan runs on the first read and is kept until
	/// <see cref="Invalidate"/> drops it.
	/// </summary>
	public SystemReport Report
	{
		// The scan runs inside the lock, so concurrent first reads wait for one scan rather than
		// starting several.
		get { using (_lock.EnterScope()) return _report ??= new SystemScanner().Scan(); }
	}

	/// <summary>
	/// Facts derived from the same scan, built once.
	/// </summary>
	public SystemFacts Facts
	{
		// Report is read under the same lock already held; this relies on the lock being
		// re-entrant on one thread.
		get { using (_lock.EnterScope()) return _facts ??= SystemScanner.ToFacts(Report); }
	}

	/// <summary>
	/// Facts from the scan already held, or, when none has been taken, the
	/// environment facts alone. Never starts a scan.
	/// </summary>
	public SystemFacts LightFacts
	{
		get
		{
			using (_lock.EnterScope())
			{
				// Either a held scan or facts built from one count, so this reuses scan data
				// whenever any exists.
				if (_facts is not null || _report is not null)
					return _facts ??= SystemScanner.ToFacts(_report!);

				// A fresh set each call and never cached, so a later real scan is not shadowed by
				// these two facts.
				var facts = new SystemFacts();
				facts.Set("windows.build", Environment.OSVersion.Version.Build);
				facts.Set("system.isAdmin", Elevated);
				return facts;
			}
		}
	}

	public TweakEngine Engine
	{
		get
		{
			// One engine per host, built on first use; the build string is read once then and not
			// refreshed.
			using (_lock.EnterScope())
				return _engine ??= new TweakEngine(
					WindowsHandlers.CreateRegistry(), Snapshots, Journal,
					() => Elevated, Log, WindowsBuild(), Restarts,
					new ReplayPolicy(Catalog).Check);
		}
	}

	private static string WindowsBuild()
	{
		var build = Environment.OSVersion.Version.Build;
		// A missing update revision reads as zero, giving for example "22631.0".
		var ubr = Platform.ReadDword("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR") ?? 0;
		return $"{build}.{ubr}";
	}

	/// <summary>
	/// When <see cref="Report"/> was taken, or null while no scan is held.
	/// </summary>
	public DateTimeOffset? LastScan
	{
		get { using (_lock.EnterScope()) return _report?.ScannedAt; }
	}

	/// <summary>
	/// Adopts a scan the background pass has already done, so the first scan of
	/// a run does not repeat that work. The facts are rebuilt from it on the next
	/// read.
	/// </summary>
	public void Adopt(SystemReport report)
	{
		// Facts are cleared with the report so they are never derived from an older scan.
		using (_lock.EnterScope()) { _report = report; _facts = null; }
	}

	/// <summary>
	/// Drops the recorded scan so the next <see cref="Report"/> reads the machine
	/// again.
	/// </summary>
	public void Invalidate()
	{
		using (_lock.EnterScope()) { _report = null; _facts = null; }
	}

	/// <summary>
	/// Read from disk on every access; callers holding one see no later save.
	/// </summary>
	public RuntimeConfig Config => RuntimeConfig.Load(Paths.Config, Log);
	public void SaveConfig(RuntimeConfig config) => config.Save(Paths.Config);
}
