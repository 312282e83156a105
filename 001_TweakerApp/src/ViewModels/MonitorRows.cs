using System.Collections.Generic;

using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;

namespace Tweaker.App.ViewModels;

/// <summary>
/// One State signal line: a colour-coded dot plus a value. All derived strings are pre-
/// composed here because WpfUi's TextBlock binds only <see cref="DataContext"/> (the VM) —
/// property-path bindings on the panel or row objects don't resolve, so nothing the view
/// shows may come through a multi-step path.
/// </summary>
public sealed record StateRow(string Label, string Value, StatusKind Kind)
{
	public override string ToString() => $"{Label} {Value}";
}

/// <summary>
/// One live sentence: a value plus a rising/falling sparkline. <see cref="Values"/> is
/// published as a snapshot array on every Push so the sparkline rebinds (an
/// INotifyCollectionChanged buffer would invalidate the chart on every sample — every 250 ms
/// — and WPF hit-tests object collections). <see cref="Max"/> anchors the bar scale so
/// "pressure is normally long" is legible as a baseline.
/// </summary>
public sealed class LiveRow: ObservableObject
{
	/// <summary>
	/// Sixty samples at one sample every 250 ms is about 15 seconds of history on the sparkline.
	/// </summary>
	const int Capacity = 60;
	readonly Queue<double> _values = new();

	public LiveRow(string label, double max)
	{
		Label = label;
		Max   = max;
	}

	public string Label { get; }
	public double Max   { get; }

	/// <summary>
	/// Empty until the first Push, so the sparkline starts with no bars.
	/// </summary>
	IReadOnlyList<double> _snapshot = [];

	/// <summary>Bar heights for the sentence's rising/falling picture.</summary>
	public IReadOnlyList<double> Values
	{
		get => _snapshot;
		private set => Set(ref _snapshot, value);
	}

	/// <summary>
	/// Shown until the first Push supplies real text.
	/// </summary>
	string _value = "–";

	/// <summary>The reading as words: "12.4 ms", "4 items / s", "warming up".</summary>
	public string Value
	{
		get => _value;
		private set => Set(ref _value, value);
	}

	string _detail = "";

	/// <summary>
	/// The percentile readout — "avg 3.1 · p99 8.0-17". Pre-composed as its own TextBlock
	/// under the bars: a second Run in the value text renders past the sentence's fixed-width
	/// value cell (the same overflow the next-steps line had).
	/// </summary>
	public string Detail
	{
		get => _detail;
		set => Set(ref _detail, value);
	}

	public override string ToString() => $"{Label} {Value}";

	public void Push(double v, string text)
	{
		_values.Enqueue(v);
		// Oldest samples are dropped first, keeping at most Capacity bars.
		while(_values.Count > Capacity)
			_values.Dequeue();
		// ToArray gives a fresh array on every Push, so Values always gets a new reference and the
		// queue itself never leaves this class.
		Values = _values.ToArray();
		Value  = text;
	}
}
