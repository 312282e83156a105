using System.Windows.Input;
using System.Windows.Threading;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Benchmark;

namespace Tweaker.App.ViewModels;

// one row of a specification list: label, value and detail, with an optional
// action, its button text and a busy state
public sealed class SpecRow(string label, string value, string detail, bool flag = false) : ObservableObject
{
  public string Label { get; } = label;
  public string Value { get; } = value;
  public string Detail { get; } = detail;
  public bool Flag { get; } = flag;
  public ICommand? Action { get; init; }
  /// <summary>
  /// The action button shows only when a command was set at construction through init.
  /// </summary>
  public bool HasAction => Action is not null;
  string? _actionText;
  public string? ActionText { get => _actionText; set => Set(ref _actionText, value); }
  bool _busy;
  public bool IsBusy { get => _busy; set => Set(ref _busy, value); }

  /// <summary>
  /// Trim drops the joining space when label or value is empty, so a row with both empty gives an
  /// empty string.
  /// </summary>
  public override string ToString() => (Label + " " + Value).Trim();
}
