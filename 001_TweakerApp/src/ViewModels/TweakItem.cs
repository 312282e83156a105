using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.App.ViewModels;

/// <summary>One row of the filter rail, with its count.</summary>
public sealed class FilterOption : ObservableObject
{
    private int _count;
    public FilterOption(string label) => Label = label;
    public string Label { get; }
    public int Count { get => _count; set => Set(ref _count, value); }
}

/// <summary>
/// One tweak as the UI sees it: the definition plus its current read, shaped for
/// display. It raises change notifications when a newer assessment is swapped in, so
/// the lists update without rebuilding themselves.
/// </summary>
public sealed class TweakItem : ObservableObject
{
    private Assessment _assessment;
    private bool _applying;
    private bool _expanded;
    // What this specific tweak last did, so its row can say it in place.
    private ActivityEntry _lastResult;

    public TweakItem(Assessment assessment) => _assessment = assessment;

    public Assessment Assessment
    {
        get => _assessment;
        set
        {
            _assessment = value;
            // Every property derived from the assessment is raised here, so a row updates in place
            // when a newer read is swapped in. A new property that reads _assessment has to be added to
            // this list, or its binding keeps the old value.
            foreach (var p in new[] { nameof(IsOn), nameof(CanToggle), nameof(ToggleEnabled), nameof(NextAction), nameof(OnByTmf), nameof(SetOutside), nameof(OffByTmf), nameof(OutsideLocked), nameof(CurrentStateText), nameof(ManagedText), nameof(CanExperiment), nameof(Current), nameof(Target), nameof(Actions), nameof(Status), nameof(StatusKind), nameof(StatusText), nameof(Recommended), nameof(IsActive), nameof(ToggleHint), nameof(Verdict),
                nameof(OnByDefault), nameof(PendingRestart), nameof(RequiresAdmin), nameof(Contraindicated), nameof(ActiveContraindications) }) Raise(p);
        }
    }

    public TweakDefinition Tweak => _assessment.Tweak;
    public string Id => Tweak.Id;
    public string Name => Tweak.Name;
    public string Description => Tweak.Description;
    public Confidence Confidence => Tweak.Confidence;
    public TweakCategory Category => Tweak.Category;

    /// <summary>
    /// CanToggle depends on IsApplying, so it is raised alongside it; without this the switch stays
    /// enabled during an apply. IsOn is raised when it ends, so a switch flipped by a click that
    /// changed nothing shows the real state again.
    /// </summary>
    public bool IsApplying { get => _applying; set { Set(ref _applying, value); Raise(nameof(CanToggle)); if (!value) Raise(nameof(IsOn)); } }
    public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value); }
    /// <summary>What this tweak last did, surfaced on its own card.</summary>
    public ActivityEntry LastResult { get => _lastResult; set => Set(ref _lastResult, value); }

    /// <summary>
    /// Whether the tweak is in effect - the value the toggle shows, so the switch and
    /// the word beside it cannot part company. This is the effective state, which for
    /// some tweaks means "left at its default", because the value Windows ships can
    /// still be acting while our record is empty.
    /// </summary>
    public bool IsOn => !IsWindowsManaged && (_assessment.Status.State == TweakState.Applied || OnByDefault);

    /// <summary>True when the Windows default already delivers the setting's benefit.</summary>
    public bool OnByDefault => _assessment.Effective == true && _assessment.Status.State != TweakState.Applied;

    /// <summary>
    /// Applied but not yet effective counts as waiting on a restart, as does any restart the host
    /// has recorded for this id. The &amp;&amp; binds tighter than ||, so the second test stands
    /// alone.
    /// </summary>
    public bool PendingRestart => _assessment.Effective == false && _assessment.Status.State == TweakState.Applied
                                  || App.Host.Restarts.IsPending(Tweak.Id);
    /// <summary>True when the only way to change it is Windows Settings.</summary>
    public bool IsWindowsManaged => Tweak.IsWindowsManaged;

    /// <summary>On, by this tool.</summary>
    public bool OnByTmf => IsOn && _assessment.AppliedByUs;
    /// <summary>On, but set up outside this tool - a Windows update, Windows Update, an OEM app, or by hand.</summary>
    public bool SetOutside => IsOn && !_assessment.AppliedByUs;
    /// <summary>Off, reverted by this tool. Turning it on again restores what it removed.</summary>
    public bool OffByTmf => !IsOn && _assessment.TurnedOffByUs;

    /// <summary>
    /// Visible "On" but the switch is locked on: the setting's off state has no single
    /// value, so there is nothing for this tool to do. Turning it off has to be done in
    /// Windows.
    /// </summary>
    public bool OutsideLocked => SetOutside && !_assessment.CanTurnOff;

    /// <summary>What flipping the switch will do - the change of state, not one fixed verb.</summary>
    public TweakToggle NextAction => IsWindowsManaged ? TweakToggle.None
        : OnByTmf    ? TweakToggle.Revert
        : SetOutside ? (_assessment.CanTurnOff ? TweakToggle.TurnOff : TweakToggle.None)
        : OffByTmf   ? TweakToggle.Restore
        : TweakToggle.Apply;

    /// <summary>
    /// The switch is disabled while an apply runs, on top of the rules in ToggleEnabled.
    /// </summary>
    public bool CanToggle => !IsApplying && ToggleEnabled;
    /// <summary>The switch can be flipped: applicable here, supported, and with something to do.</summary>
    public bool ToggleEnabled => Tweak.IsApplicableKind && _assessment.Status.State != TweakState.Unsupported
        && NextAction != TweakToggle.None;

    /// <summary>
    /// What the switch will do when flipped - the direction, not a bare "On" beside a
    /// switch the reader is left to decode. Shown on the switch tooltip and stated in
    /// the expander for the one case the verb alone does not say out loud.
    /// </summary>
    public string? ToggleHint => NextAction switch
    {
        TweakToggle.Revert => "Turned on by TMF. Turning it off reverts TMF's change.",
        TweakToggle.TurnOff => "Set outside TMF. Turning it off saves the current value first, so it can be restored.",
        TweakToggle.Restore => "Turned off by TMF. Turning it on restores the previous value.",
        _ => OutsideLocked
            ? "Set outside TMF. This setting has no single \"off\" value, so TMF does not change it; change it in Windows. TMF only reverts its own changes."
            : null,
    };

    /// <summary>
    /// Partial is only reported when the tweak is not on; an on tweak reads "On" even if the state
    /// is Partial.
    /// </summary>
    public string CurrentStateText => IsOn ? "On" : _assessment.Status.State == TweakState.Partial ? "Partially set" : "Off";
    public string ManagedText => OnByTmf ? "Yes, TMF turned this on"
        : OffByTmf ? "Yes, TMF turned this off"
        : SetOutside ? "No, set by Windows, another tool or you" : "No";

    // --- Evidence ---
    // Mapped onto the theme's own colours (see StatusKind), with no hardcoded hex.
    public string Evidence => TweakText.Evidence(Confidence);
    /// <summary>
    /// Legacy, Rejected and any other confidence fall through to Fault.
    /// </summary>
    public StatusKind EvidenceKind => Confidence switch
    {
        Confidence.Verified => StatusKind.Positive,
        Confidence.StrongEvidence => StatusKind.Neutral,
        Confidence.HardwareDependent => StatusKind.Warning,
        Confidence.Experimental => StatusKind.Warning,
        _ => StatusKind.Fault,                 // Legacy, Rejected
    };
    public string EvidenceExplain => TweakText.EvidenceExplain(Confidence);

    // --- Impact ---
    public string Impact => TweakText.Impact(Tweak.Effect.Magnitude);
    // Sort rank for the Impact column: the word sorts as text ("High" before "Low"),
    // which is not the order a reader wants. Highest magnitude first, None last.
    public int ImpactRank => Tweak.Effect.Magnitude switch
    {
        EffectMagnitude.High => 4,
        EffectMagnitude.Medium => 3,
        EffectMagnitude.Context => 2,
        EffectMagnitude.Low => 1,
        _ => 0,
    };
    /// <summary>
    /// Context does not count as notable, although it ranks above Low.
    /// </summary>
    public bool ImpactNotable => Tweak.Effect.Magnitude is EffectMagnitude.High or EffectMagnitude.Medium;

    // --- Status ---
    public bool Recommended => _assessment.Recommended && !IsOn;
    /// <summary>
    /// Same value as IsOn, under the name the status bindings use.
    /// </summary>
    public bool IsActive => IsOn;
    public bool Contraindicated => _assessment.Contraindications.Count > 0;
    /// <summary>
    /// Order decides the word: Windows-managed beats everything, a pending restart beats on or off,
    /// and "On by default" is shown only when this tool did not apply it. For example, a tweak
    /// applied by this tool whose effect is not yet live reads "Restart required", not "Active".
    /// </summary>
    public string Status => IsWindowsManaged ? "Set in Windows"
        : PendingRestart ? "Restart required"
        : OnByDefault && !_assessment.AppliedByUs ? "On by default"
        : IsOn ? (_assessment.AppliedByUs ? "Active" : "Set outside TMF")
        : OffByTmf ? "Turned off by TMF"
        : _assessment.Status.State == TweakState.Partial ? "Partially set"
        : Recommended ? "Recommended"
        : Contraindicated ? "Not advised" : "";
    /// <summary>
    /// Follows the same precedence as Status, but a Partial or "On by default" row takes the kind
    /// of the branch it reaches. OnByDefault makes IsOn true, so it is Positive.
    /// </summary>
    public StatusKind StatusKind => IsWindowsManaged ? StatusKind.Neutral
        : PendingRestart ? StatusKind.Warning
        : OffByTmf ? StatusKind.Neutral
        : IsOn ? StatusKind.Positive
        : Recommended ? StatusKind.Signal
        : Contraindicated ? StatusKind.Warning : StatusKind.Off;
    /// <summary>
    /// Alias of Status for bindings that expect this name.
    /// </summary>
    public string StatusText => Status;
    public string Verdict => _assessment.Verdict;

    // --- Plain-language current / target ---
    public string Current => Summarize(current: true);
    public string Target => Summarize(current: false);

    /// <summary>
    /// True if any one sub-action needs admin; false when there are no actions.
    /// </summary>
    public bool RequiresAdmin => _assessment.Status.Actions.Any(s => s.RequiresAdmin);

    // --- Cause and effect, in ordinary language ---
    public string RestartText => TweakText.Restart(Tweak.Restart);
    /// <summary>Plainly named risk context, or null when there is nothing to flag.</summary>
    public string? RiskNote => TweakText.RiskNote(Tweak);

    /// <summary>Undesirable behaviours that can remain after this change.</summary>
    public IReadOnlyList<string> SideEffects => Tweak.SideEffects;

    /// <summary>When this change is a mistake to use: the conditions a reader should know.</summary>
    public IReadOnlyList<string> AvoidWhen => Tweak.Contraindications.Select(r => r.Reason ?? r.Fact).ToList();

    /// <summary>The contraindications that hold on this PC right now.</summary>
    public IReadOnlyList<string> ActiveContraindications =>
        _assessment.Contraindications.Select(r => r.Reason ?? r.Fact).ToList();

    /// <summary>
    /// Contraindications count here too, so the section shows even with no side effects listed.
    /// </summary>
    public bool HasSideEffects => SideEffects.Count > 0 || AvoidWhen.Count > 0;
    public IReadOnlyList<SourceRef> Sources => Tweak.Sources;
    /// <summary>
    /// Offered only for a tweak that is off and was not turned off by this tool, so an experiment
    /// never starts from one of its own reverts.
    /// </summary>
    public bool CanExperiment => Tweak.IsApplicableKind && !IsOn && !_assessment.TurnedOffByUs;
    /// <summary>True when this tweak's effect should be measured before keeping it.</summary>
    public bool BenchmarkRequired => Tweak.BenchmarkRequired;

    // --- What the expander lists: each sub-action with its own current/target ---
    public IReadOnlyList<ActionRow> Actions =>
        _assessment.Status.Actions.Select(s => new ActionRow(
            s.Description,
            s.Current is null ? "?" : TweakText.Pretty(s.Current, ActionAt(s.Index)),
            s.Target is null ? "?" : TweakText.Pretty(s.Target, ActionAt(s.Index)),
            s.AtTarget, s.RequiresAdmin, s.Error)).ToList();

    // The action behind a reading, for its Labels map.
    private TweakAction? ActionAt(int index) =>
        index >= 0 && index < Tweak.Actions.Count ? Tweak.Actions[index] : null;

    /// <summary>
    /// One line for the actions: the single reading when there is one action, otherwise
    /// how many of them are set.
    /// </summary>
    private string Summarize(bool current)
    {
        var statuses = _assessment.Status.Actions;
        // With no actions there is nothing to read, so a dash is shown instead of a count.
        if (statuses.Count == 0) return "–";

        if (statuses.Count == 1)
        {
            var s = statuses[0];
            var state = current ? s.Current : s.Target;
            // A missing reading shows as "Unknown", where the expander rows show "?".
            return state is null ? "Unknown" : TweakText.Pretty(state, ActionAt(s.Index));
        }

        // Several actions: say how far along they are, not repeat the verb.
        return current ? $"{statuses.Count(s => s.AtTarget)} of {statuses.Count} set" : $"All {statuses.Count} set";
    }
}

/// <summary>Translates the engine's enums and raw values into words a person reads.</summary>
public static class TweakText
{
    /// <summary>
    /// Any category not listed, Maintenance included, is labelled "Maintenance".
    /// </summary>
    public static string Category(TweakCategory c) => c switch
    {
        TweakCategory.Gaming => "Gaming",
        TweakCategory.Performance => "Performance",
        TweakCategory.Background => "Background",
        TweakCategory.Privacy => "Privacy",
        TweakCategory.Debloat => "Debloat",
        TweakCategory.Customize => "Customize",
        TweakCategory.Advanced => "Advanced",
        TweakCategory.Cpu => "CPU",
        TweakCategory.Hardware => "Hardware",
        TweakCategory.Gpu => "GPU",
        TweakCategory.Memory => "Memory",
        TweakCategory.Storage => "Storage",
        TweakCategory.Network => "Network",
        TweakCategory.System => "System",
        _ => "Maintenance",
    };

    /// <summary>
    /// Customisation has no blurb of its own and falls to the Maintenance text.
    /// </summary>
    public static string CategoryBlurb(TweakCategory c) => c switch
    {
        TweakCategory.Gaming => "Windows features that act while a game runs.",
        TweakCategory.Performance => "CPU and power. Hardware dependent; measure before keeping.",
        TweakCategory.Background => "What runs when you are not looking.",
        TweakCategory.Privacy => "Data sent to Microsoft. No effect on frame rate.",
        TweakCategory.Debloat => "Promoted content and built-in AI features.",
        TweakCategory.Advanced => "Real trade-offs. Read the details first.",
        TweakCategory.Cpu => "Processor scheduling, core parking and power plans.",
        TweakCategory.Hardware => "Power saving of devices and buses.",
        TweakCategory.Gpu => "Graphics scheduling and game capture.",
        TweakCategory.Memory => "Page file and memory management.",
        TweakCategory.Storage => "Drives and the file system.",
        TweakCategory.Network => "Network adapters and their power saving.",
        TweakCategory.System => "Boot options and Windows security features.",
        _ => "Repairs of harmful leftovers from old tweak guides.",
    };

    public static string Evidence(Confidence c) => c switch
    {
        Confidence.Verified => "Verified",
        Confidence.StrongEvidence => "Strong evidence",
        Confidence.HardwareDependent => "Hardware dependent",
        Confidence.Experimental => "Experimental",
        Confidence.Legacy => "Legacy",
        _ => "Rejected",
    };

    /// <summary>One plain sentence explaining the badge, for the tooltip.</summary>
    public static string EvidenceExplain(Confidence c) => c switch
    {
        Confidence.Verified => "The mechanism is documented by Microsoft or the vendor and the effect is reproducible.",
        Confidence.StrongEvidence => "The mechanism is clear and credible tests show the effect, but it is not officially quantified.",
        Confidence.HardwareDependent => "Can help or hurt depending on the hardware. Recommended only through explicit hardware rules, ideally with a measurement.",
        Confidence.Experimental => "Plausible but unproven. Apply only with an A/B measurement.",
        Confidence.Legacy => "Used to matter on older Windows versions; no effect on current builds.",
        _ => "No working mechanism, contradicted by documentation, or the risk outweighs the benefit.",
    };

    public static string Impact(EffectMagnitude m) => m switch
    {
        EffectMagnitude.High => "High",
        EffectMagnitude.Medium => "Medium",
        EffectMagnitude.Low => "Low",
        EffectMagnitude.None => "None",
        _ => "Varies",
    };

    public static string? Restart(RestartRequirement r) => r switch
    {
        RestartRequirement.App => "Restart the affected app",
        RestartRequirement.SignOut => "Sign out and in",
        RestartRequirement.Reboot => "Restart Windows",
        _ => null,
    };

    /// <summary>What is notable about this change, in plain words, or null when nothing stands out.</summary>
    public static string? RiskNote(TweakDefinition t)
    {
        var parts = new List<string>();
        // The enums are compared by order, so only Moderate and above are named. The risk keeps
        // the enum's own casing, while the two impacts are lower-cased.
        if (t.Risk >= SafetyRisk.Moderate) parts.Add($"{t.Risk} risk");
        if (t.SecurityImpact >= SecurityImpact.Limited) parts.Add(t.SecurityImpact.ToString().ToLowerInvariant() + " security impact");
        if (t.CompatibilityImpact >= CompatibilityImpact.Minor) parts.Add(t.CompatibilityImpact.ToString().ToLowerInvariant() + " compatibility impact");
        // Returns null rather than an empty string, so a binding can hide the note when nothing
        // stands out.
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// Turns a machine value into something a person reads: a power plan GUID becomes
    /// its name, a service start type becomes a word, `ENABLED` becomes "Enabled", and
    /// an action's Labels map names a raw value.
    /// </summary>
    public static string Pretty(ActionState s, TweakAction? action = null)
    {
        // A missing value reads "Not configured" before the Labels map is consulted, so a label
        // can never rename absence.
        if (!s.Exists) return "Not configured";

        string raw;
        // Kind is matched without regard to case. A null Kind falls through to the raw data.
        switch (s.Kind?.ToUpperInvariant())
        {
            case "STARTTYPE":
                raw = s.Data switch
                {
                    "AUTOMATIC" => "Automatic",
                    "AUTOMATIC_DELAYED" => "Automatic (delayed)",
                    "MANUAL" => "Manual",
                    "DISABLED" => "Disabled",
                    _ => s.Data ?? "Unknown",
                };
                break;
            case "SCHEME":
                // A valid GUID the power API does not name becomes "Other plan". Unparseable data
                // becomes "Unknown".
                raw = Guid.TryParse(s.Data, out var g)
                    ? Tweaker.Windows.Handlers.PowerApi.FriendlyName(g) ?? "Other plan"
                    : "Unknown";
                break;
            case "POWER":
                // Reworded by text replacement. For example "ac=5;dc=10" becomes "AC 5, DC 10 %".
                raw = (s.Data ?? "").Replace("ac=", "AC ").Replace("dc=", "DC ").Replace(";", ", ") + " %";
                break;
            // Only 24-character binary data is read as an enabled flag; other lengths fall to the
            // default and show as raw data.
            case "BINARY" when s.Data?.Length == 24:
                raw = Tweaker.Windows.Handlers.StartupApprovedHandler.IsEnabled(s) ? "Enabled" : "Disabled";
                break;
            case "TASK":
                // Anything other than exactly "ENABLED" reads as Disabled.
                raw = s.Data == "ENABLED" ? "Enabled" : "Disabled";
                break;
            case "KEY":
            case "KEY_DEFAULT":
                // For key kinds, existing is the whole reading, so the data is ignored.
                raw = "Present";
                break;
            case "MULTI_STRING":
                // Strips the brackets and quotes and halves doubled backslashes. For example
                // ["a","b\\c"] becomes a,b\c.
                raw = (s.Data ?? "").Trim('[', ']').Replace("\"", "").Replace("\\\\", "\\");
                break;
            default:
                raw = s.Data ?? "";
                break;
        }

        if (action?.Labels is { } map)
        {
            // The raw data is looked up before the prettified word, so a label keyed on the stored
            // value wins over one keyed on the display text.
            if (s.Data != null && map.TryGetValue(s.Data, out var byValue)) return byValue;
            if (map.TryGetValue(raw, out var byRaw)) return byRaw;
        }
        return raw;
    }

    /// <summary>
    /// Outcomes not listed fall back to the enum's own name.
    /// </summary>
    public static string Outcome(OutcomeKind k) => k switch
    {
        OutcomeKind.Applied => "applied",
        OutcomeKind.AlreadyCompliant => "already active",
        OutcomeKind.RefusedForSafety => "refused",
        OutcomeKind.Failed => "failed",
        OutcomeKind.RolledBack => "failed and rolled back",
        OutcomeKind.Reverted => "undone",
        OutcomeKind.Conflict => "changed elsewhere, not overwritten",
        OutcomeKind.NothingToUndo => "nothing to undo",
        _ => k.ToString(),
    };
}

// --- Optimizations screen ---------------------------------------------------

/// <summary>One titled, blurb-described group of tweaks.</summary>
public sealed class OptimizationSection
{
    public OptimizationSection(string title, string blurb, IReadOnlyList<TweakItem> items)
    { Title = title; Blurb = blurb; Items = items; }
    public string Title { get; }
    public string Blurb { get; }
    public IReadOnlyList<TweakItem> Items { get; }
}

// --- Maintenance ------------------------------------------------------------

public sealed class MaintenanceAction : ObservableObject
{
    private string _detail;
    private bool _busy;
    /// <summary>
    /// Detail can change later, so it is observable; title, button and command are fixed at
    /// construction.
    /// </summary>
    public MaintenanceAction(string title, string detail, string button, System.Windows.Input.ICommand command)
    { Title = title; _detail = detail; Button = button; Command = command; }
    public string Title { get; }
    public string Detail { get => _detail; set => Set(ref _detail, value); }
    public string Button { get; }
    public System.Windows.Input.ICommand Command { get; }
    public bool IsBusy { get => _busy; set => Set(ref _busy, value); }
}
