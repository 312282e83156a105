namespace Tweaker.App.ViewModels;

/// <summary>One line in the Log view: time, session event text, optionally important.</summary>
public sealed record LogLine(string Time, string Text, bool Important);
