using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;

namespace Tweaker.App.ViewModels;

/// <summary>One setting with a single on/off switch. The switch is its state and its action.</summary>
public sealed class WindowsSettingRow : ObservableObject
{
    public WindowsSettingRow(string tweakId, string title, string description, string offText, string onText)
    {
        _offText = offText;
        _onText = onText;
        TweakId = tweakId;
        Title = title;
        Description = description;
    }

    public string TweakId { get; }
    public string Title { get; }
    public string Description { get; }

    public bool IsBusy
    {
        get => _busy;
        set
        {
            _ = Set(ref _busy, value);
            Raise("CanAct");
        }
    }

    public Assessment? Assessment
    {
        get => _assessment;
        set
        {
            _assessment = value;
            // Every property derived from the assessment must be listed here, or the view keeps
            // showing its old value; they are raised even when the value is unchanged.
            foreach (string p in new[] { "StateText", "StateKind", "ActionText", "HasAction", "CanAct", "IsAvailable" })
            {
                Raise(p);
            }
        }
    }

    /// <summary>Whether the switch is on in real terms, not merely recorded as being so by us.</summary>
    public bool AtTarget => _assessment?.Status.State == TweakState.Applied;

    /// <summary>
    /// A missing assessment, Unknown and NotApplicable all count as unavailable, so true here
    /// implies the assessment is non-null.
    /// </summary>
    public bool IsAvailable => _assessment?.Status is { State: not (TweakState.NotApplicable or TweakState.Unknown) };

    public string StateText =>
        _assessment is null   ? "Measuring"
        : IsAvailable         ? AtTarget ? (_assessment.AppliedByUs ? $"{_onText} · set by TMF" : _onText) : _offText
        :                       "Not available on this PC";

    public StatusKind StateKind =>
        IsAvailable ? AtTarget ? StatusKind.Positive : StatusKind.Neutral : StatusKind.Off;

    /// <summary>Null when there is nothing to do here, which is not the same as a disabled button.</summary>
    public string? ActionText =>
        IsAvailable ? AtTarget ? _assessment!.AppliedByUs ? "Revert" : null : "Turn off" : null;

    /// <summary>
    /// Only a change applied by this tool and still in effect offers Revert; a target reached some
    /// other way offers nothing.
    /// </summary>
    public bool HasAction => ActionText is not null;
    public bool CanAct => HasAction && !IsBusy;

    private readonly string _offText;
    private readonly string _onText;
    private Assessment? _assessment;
    private bool _busy;
}
