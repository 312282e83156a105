/*
 * A control that shows a word beside a dot whose fill follows its Kind. Paint turns the Kind into
 * a resource name, passes it to Ink.Res and sets the result as Dot.Fill. It runs once in the
 * constructor, after InitializeComponent has created Dot, and again from the Kind property-changed
 * callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tweaker.App.Controls;

/// <summary>A word with a dot coloured by its <see cref="StatusKind"/>.</summary>
public partial class StatusTag : UserControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(StatusTag));
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(StatusKind), typeof(StatusTag),
        new PropertyMetadata(StatusKind.Neutral, (d, _) => ((StatusTag)d).Paint()));

    public StatusTag()
    {
        InitializeComponent();
        // The callback fires only when Kind changes, and Neutral is the default, so without this
        // call a tag left at Neutral would never get a fill.
        Paint();
    }

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public StatusKind Kind { get => (StatusKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Neutral and any value cast from an undeclared number both fall through to Dust.
    /// </summary>
    void Paint() => Dot.Fill = Ink.Res(Kind switch
    {
        StatusKind.Signal => "Signal",
        StatusKind.Positive => "Go",
        StatusKind.Warning => "Amber",
        StatusKind.Fault => "Fault",
        StatusKind.Off => "Faint",
        _ => "Dust",
    });
}

public enum StatusKind
{
    Neutral,
    Signal,
    Positive,
    Warning,
    Fault,
    Off,
}
