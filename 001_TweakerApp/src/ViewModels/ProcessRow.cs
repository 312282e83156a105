using Tweaker.App.Controls;

namespace Tweaker.App.ViewModels;

/// <summary>
/// One process as the Processes tab shows it: live CPU and memory, what kind
/// of process it is ("App"), its current treatment, and whether the snapshot
/// flags it as an outlier.
/// </summary>
public sealed record ProcessRow(
	string Name,
	int Pid,
	double CpuValue,
	string Cpu,
	string Ram,
	string Io,
	string Kind,
	string Priority,
	Treatment Treatment,
	bool CpuOutlier,
	bool RamOutlier,
	// Whether THIS PROCESS is in efficiency mode at the moment, as observed
	// in the runtime snapshot. The Treatment says what the app has
	// CONFIGURED for the app type; eco can also come from elsewhere, such
	// as Windows putting a background process into efficiency mode (the
	// audiodg family), and such a process must not read as "efficiency
	// mode: in games".
	bool EcoNow = false)
{
	/// <summary>The unit and the PID, e.g. "App  ·  PID 12050", or just the PID.</summary>
	public string Meta => Kind.Length > 0 ? $"{Kind}  ·  PID {Pid}" : $"PID {Pid}";

	/// <summary>
	/// The treatment as the user reads it. For throttled and unchanged
	/// processes EcoNow decides the text, so the badge shows the actual
	/// state, not only the intention.
	/// </summary>
	public string TreatmentText => Treatment switch
	{
		Treatment.Throttled => EcoNow ? "Efficiency mode now" : "Efficiency mode in games",
		Treatment.Excluded => "Excluded",
		Treatment.Protected => "Protected",
		_ => EcoNow ? "Efficiency mode (set by the app)" : "Unchanged",
	};

	/// <summary>The tooltip under the treatment.</summary>
	public string TreatmentExplain => Treatment switch
	{
		Treatment.Throttled =>
			(EcoNow ? "In efficiency mode right now. " : "Not throttled right now. ")
			+ "Runs in efficiency mode (EcoQoS) while a game is running: preferably on efficient cores and at lower clocks. Restored when the game ends.",
		Treatment.Excluded => "You excluded this process. It is never throttled.",
		Treatment.Protected => "System, security, audio, voice or anti-cheat component. Never touched.",
		_ => EcoNow
			? "The app or Windows put it in efficiency mode; Tweaker does not change it."
			: "Not a known background app, so it stays as it is.",
	};

	/// <summary>
	/// This follows the configured Treatment alone, not EcoNow. A Throttled row is true even when
	/// not in efficiency mode right now. An unchanged row that Windows or the app put into
	/// efficiency mode is false.
	/// </summary>
	public bool IsThrottled => Treatment == Treatment.Throttled;

	/// <summary>Status color of the badge: throttled is a signal, excluded is neutral, the rest is off.</summary>
	public StatusKind TreatmentKind => Treatment switch
	{
		Treatment.Throttled => StatusKind.Signal,
		Treatment.Excluded => StatusKind.Neutral,
		Treatment.Protected => StatusKind.Off,
		_ => StatusKind.Off,
	};

	/// <summary>Can be flipped by hand: excluded or included again. Protected ones cannot.</summary>
	public bool CanToggle => Treatment is Treatment.Throttled or Treatment.Excluded;

	/// <summary>
	/// Only Excluded reads "Include again". Every other treatment reads "Exclude from throttling",
	/// including Protected and unchanged rows, where CanToggle is false. So this text is only
	/// meaningful on rows where CanToggle holds.
	/// </summary>
	public string ToggleText => Treatment == Treatment.Excluded
		? "Include again"
		: "Exclude from throttling";
}
