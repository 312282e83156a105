using System.Globalization;

namespace Tweaker.Core.Model;

/// <summary>The immutable description of one optimisation: its text, evidence, actions and rules.</summary>
public sealed record TweakDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public TweakCategory Category { get; init; }
    public required string Description { get; init; }
    public string? Technical { get; init; }
    public Effect Effect { get; init; } = new() { Summary = "" };
    /// <summary>The Windows builds it applies to; null means every build.</summary>
    public WindowsRange? Windows { get; init; }
    public Confidence Confidence { get; init; }
    public IReadOnlyList<TweakAction> Actions { get; init; } = [];
    public string? Measurement { get; init; }
    public IReadOnlyList<SourceRef> Sources { get; init; } = [];
    /// <summary>An <c>ms-settings:</c> page for Windows-managed entries.</summary>
    public string? WindowsSetting { get; init; }
    /// <summary>The tool can apply it. False for Windows-managed and researched-and-rejected entries.</summary>
    public bool IsApplicableKind { get; init; } = true;
    /// <summary>Changed only in Windows Settings; listed, never written.</summary>
    public bool IsWindowsManaged { get; init; }
    public RestartRequirement Restart { get; init; }
    public SafetyRisk Risk { get; init; }
    public SecurityImpact SecurityImpact { get; init; }
    public CompatibilityImpact CompatibilityImpact { get; init; }
    public IReadOnlyList<string> SideEffects { get; init; } = [];
    /// <summary>Conditions under which it must not be applied; refused unless forced.</summary>
    public IReadOnlyList<FactRule> Contraindications { get; init; } = [];
    /// <summary>Recommended for every PC where <see cref="RecommendWhen"/> holds.</summary>
    public bool Recommend { get; init; }
    /// <summary>All must hold for the tweak to be recommended (with <see cref="Recommend"/>).</summary>
    public IReadOnlyList<FactRule> RecommendWhen { get; init; } = [];
    /// <summary>When all hold (and there is at least one), the Windows default already gives the benefit.</summary>
    public IReadOnlyList<FactRule> OnByDefaultWhen { get; init; } = [];
    public bool BenchmarkRequired { get; init; }
    /// <summary>Why a researched entry is not offered.</summary>
    public string? RejectionReason { get; init; }
}

public sealed record Effect
{
    public required string Summary { get; init; }
    public EffectMagnitude Magnitude { get; init; }
    /// <summary>What a measurement would show it in, e.g. "ram", "boot", "fps".</summary>
    public IReadOnlyList<string> Metrics { get; init; } = [];
}

public sealed record SourceRef
{
    public required string Title { get; init; }
    public required string Url { get; init; }
    /// <summary>e.g. "microsoft", "vendor", "community".</summary>
    public string? Kind { get; init; }
}

/// <summary>The Windows builds a tweak applies to: from MinBuild on (every build when null).</summary>
public sealed record WindowsRange
{
    public int? MinBuild { get; init; }

    public bool Contains(int build) => MinBuild is null || build >= MinBuild;
}

/// <summary>
/// A condition on one system fact (a key of SystemFacts). With neither <see cref="Is"/> nor <see cref="AtLeast"/> it
/// holds when the fact is true: a true bool, a non-zero number, a non-empty string. A missing fact
/// never holds.
/// </summary>
public sealed record FactRule
{
    public required string Fact { get; init; }
    /// <summary>Holds when the fact, as text, equals this (case-insensitive).</summary>
    public string? Is { get; init; }
    public double? AtLeast { get; init; }
    /// <summary>Plain words shown to the user; the fact key is shown when null.</summary>
    public string? Reason { get; init; }

    public bool Holds(object? value)
    {
        if (value is null) return false;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (Is is not null && !string.Equals(text, Is, StringComparison.OrdinalIgnoreCase)) return false;
        var isNumber = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
        if (AtLeast is not null) return isNumber && number >= AtLeast;
        return Is is not null || value switch
        {
            bool b => b,
            string s => s.Length > 0,
            _ => isNumber && number != 0,
        };
    }
}
