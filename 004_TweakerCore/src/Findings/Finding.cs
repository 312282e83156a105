namespace Tweaker.Core.Findings;

/// <summary>How much a finding matters, rising: Info is an observation, Problem needs action.</summary>
public enum Severity
{
    Info,
    Hint,
    Warning,
    Problem,
}

/// <summary>One result of the system analysis: what is suspicious, why, and what can help.</summary>
public sealed record Finding
{
    public required string Id { get; init; }
    public required Severity Severity { get; init; }
    public required string Area { get; init; }
    public required string Title { get; init; }
    /// <summary>Short measured values shown as evidence.</summary>
    public IReadOnlyList<string> Facts { get; init; } = [];
    /// <summary>The facts are an actual/expected pair and are shown side by side.</summary>
    public bool FactsCompare { get; init; }
    public string? Effect { get; init; }
    public required string Detail { get; init; }
    public string? Action { get; init; }
    /// <summary>Catalogue ids of tweaks that address the finding.</summary>
    public IReadOnlyList<string> SuggestedTweaks { get; init; } = [];
}
