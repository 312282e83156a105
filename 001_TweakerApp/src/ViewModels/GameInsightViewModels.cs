using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;
using Tweaker.Runtime.Games;

namespace Tweaker.App.ViewModels;

/// <summary>
/// One fact as the page shows it. A flat projection of an <see cref="InsightFact" />, not a
/// discovery of its own.
/// </summary>
public sealed class InsightRow
{
    public InsightRow(InsightFact fact)
    {
        _fact = fact;
    }

    /// <summary>
    /// These read through to the fact on every access rather than copying it.
    /// </summary>
    public string Label => _fact.Label;
    public string Value => _fact.Value;
    public string? Note => _fact.Note;

    /// <summary>
    /// The colour a fact answers with. Informational facts stay neutral on purpose: a count of
    /// controllers is not "good", and reading it that way would be manufacturing a verdict.
    /// </summary>
    public StatusKind Kind => _fact.Kind switch
    {
        InsightKind.Good => StatusKind.Positive,
        InsightKind.Advice   => StatusKind.Warning,
        InsightKind.Unavailable => StatusKind.Off,
        _                    => StatusKind.Neutral,
    };

    private readonly InsightFact _fact;
}

/// <summary>
/// A card on the game's tab.
/// </summary>
public sealed class InsightGroup
{
    public InsightGroup(InsightSection section)
    {
        _section = section;
        // Rows are a snapshot taken once here; facts added to the section later never appear on
        // the card.
        Rows = section.Facts.Select(f => new InsightRow(f)).ToList();
    }

    public string Title => _section.Title;

    /// <summary>
    /// No source gives null rather than a bare "Read from" caption, and the text follows the
    /// current culture.
    /// </summary>
    public string? Source =>
        _section.Source is { } s ? string.Format(CultureInfo.CurrentCulture, "Read from {0}", s) : null;

    public IReadOnlyList<InsightRow> Rows { get; }

    private readonly InsightSection _section;
}
