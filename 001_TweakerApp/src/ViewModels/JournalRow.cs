/*
 * Immutable display row holding a journal entry's time, operation, subject and success flag.
 */
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Apps;

namespace Tweaker.App.ViewModels;

public sealed record JournalRow(string Time, string Operation, string Subject, bool Success);
