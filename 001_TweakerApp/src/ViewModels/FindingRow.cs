using System.Linq;

using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Findings;

namespace Tweaker.App.ViewModels;

/// <summary>
/// One root-cause finding row: a severity-dot + area + title line opening a
/// "coloured explainer" — what you'd feel, the evidence (facts, or "before → now" paired
/// numbers), the plain-language next step — and, when a tweak addresses it, an inline apply.
/// </summary>
public sealed class FindingRow: ObservableObject
{
	public FindingRow(Finding f, string? tweakName)
	{
		Finding   = f;
		TweakName = tweakName;
	}

	public Finding Finding { get; }

	// non-path bindings: WpfUi's TextBlock Text binding arrives through a two-object path, which never resolves.
	public Severity Severity => Finding.Severity;

	/// <summary>
	/// Severities not listed here fall back to Off, matching the "Info" label in SeverityText.
	/// </summary>
	public StatusKind Kind => Finding.Severity switch
	{
		Severity.Problem    => StatusKind.Fault,
		Severity.Warning    => StatusKind.Warning,
		Severity.Hint       => StatusKind.Signal,
		_                   => StatusKind.Off,
	};

	public string SeverityText => Finding.Severity switch
	{
		Severity.Problem    => "Problem",
		Severity.Warning    => "Warning",
		Severity.Hint       => "Suggestion",
		_                   => "Info",
	};

	public string Area                         => Finding.Area;
	public string Title                        => Finding.Title;
	/// <summary>
	/// With FactsCompare and facts ["12 ms", "40 ms", "GPU"], this gives "12 ms  →  40 ms  ·  GPU".
	/// With fewer than two facts or no compare flag, all facts are joined by "  ·  ". No facts
	/// gives an empty string.
	/// </summary>
	public string FactsLine                    => Finding.FactsCompare && Finding.Facts.Count >= 2
		? $"{string.Join("  →  ", Finding.Facts.Take(2))}{(Finding.Facts.Count > 2 ? "  ·  " + string.Join("  ·  ", Finding.Facts.Skip(2)) : "")}"
		: string.Join("  ·  ", Finding.Facts);
	/// <summary>
	/// Lets the view hide the evidence line when there are no facts.
	/// </summary>
	public bool   HasFacts                     => Finding.Facts.Count > 0;
	public string Effect                       => Finding.Effect;
	public string Detail                       => Finding.Detail;
	public string Action                       => Finding.Action;
	/// <summary>
	/// Only the first suggested tweak is offered. This is null when none is suggested.
	/// </summary>
	public string? TweakId                     => Finding.SuggestedTweaks.FirstOrDefault();
	/// <summary>The suggested tweak's display name, resolved at build time (empty when unknown).</summary>
	public string? TweakName { get; }

	bool _expanded;

	/// <summary>Whether the explainer beneath the row is open — clicking the row toggles it.</summary>
	public bool IsExpanded
	{
		get => _expanded;
		set => Set(ref _expanded, value);
	}

	public override string ToString() => Title;
}
