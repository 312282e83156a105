using System.Windows;
using System.Windows.Threading;

namespace Tweaker.App.Infrastructure;

/// <summary>One line of the session log. <see cref="Details"/> expands under it in the log panel.</summary>
public sealed record ActivityEntry(DateTime At, ActivityLevel Kind, string Title, IReadOnlyList<string> Details)
{
    /// <summary>
    /// 24-hour clock with seconds, e.g. 14:05:09, whatever the regional time format.
    /// </summary>
    public string Time => At.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>What is being asked of the user before something irreversible happens.</summary>
public sealed record DialogRequest
{
    public required string Title { get; init; }

    /// <summary>One sentence. The affordance labels carry the rest.</summary>
    public required string Body { get; init; }
    public string ConfirmText { get; init; } = "OK";
    public string CancelText { get; init; } = "Cancel";

    /// <summary>Third affordance, for when the two outcomes are branched decisions rather than yes/no.</summary>
    public string? AlternateText { get; init; }

    /// <summary>Paints the confirm action as destructive rather than the accent.</summary>
    public bool Danger { get; init; }

    /// <summary>What will change, listed out. Omitted from the sheet otherwise.</summary>
    public IReadOnlyList<string> Details { get; init; } = [];

    /// <summary>The escape hatch, e.g. "this can be turned off again later."</summary>
    public string? Note { get; init; }

    /// <summary>Collapse to header, body and the actions.</summary>
    public bool Compact { get; init; }

    /// <summary>Segoe MDL2 character for the header tile. Null leaves no tile at all.</summary>
    public string? Glyph { get; init; }
}

/// <summary>The UI side of the program: dialogs, status, progress and the activity log.</summary>
public static class Shell
{
    /// <summary>Invoked on the UI thread with each status message.</summary>
    public static Action<string>? StatusSink { get; set; }

    /// <summary>Optional progress readout for long operations: free text plus a 0..1 fraction (null = indeterminate).</summary>
    public static Action<string, double?>? ProgressSink { get; set; }

    /// <summary>Called on the UI thread with every recorded entry.</summary>
    public static Action<ActivityEntry>? ActivitySink { get; set; }

    /// <summary>Rendered inside the window by the page host. Null = stock message box.</summary>
    public static Func<DialogRequest, Task<DialogChoice>>? DialogSink { get; set; }

    /// <summary>Transient overlay inside the page host.</summary>
    public static Action<ActivityEntry>? ToastSink { get; set; }

    /// <summary>
    /// Both route through Ui, so a call from a worker thread is delivered later and in order, while
    /// a call on the UI thread runs at once.
    /// </summary>
    public static void Status(string message) => Ui(() => StatusSink?.Invoke(message));
    public static void Progress(string text, double? fraction = null) => Ui(() => ProgressSink?.Invoke(text, fraction));

    /// <summary>Record something that happened, with evidence.</summary>
    /// <param name="toast"><c>False</c>&#160;for passive observations the screen already carries visually.</param>
    public static void Report(ActivityLevel kind, string title, IEnumerable<string>? details = null, bool toast = true)
    {
        // Details are copied into a list here, so a lazy or later-mutated sequence from the caller
        // cannot change the entry after it is recorded.
        ActivityEntry entry = new(DateTime.Now, kind, title, details?.ToList() ?? []);
        // Both the log and the toast get the same entry instance, and the log always sees it
        // first.
        Ui(() => { ActivitySink?.Invoke(entry); if (toast) ToastSink?.Invoke(entry); });
    }

    /// <summary>Record a failure: logged, then reported as an error entry with a toast.</summary>
    public static void Error(Exception ex)
    {
        App.Host?.Log.Error("UI", ex);
        Report(ActivityLevel.Error, "Action failed", new[] { ex.Message });
    }

    /// <summary>
    /// Alternate and Cancel both count as false here.
    /// </summary>
    public static async Task<bool> ConfirmAsync(DialogRequest request) => await ChooseAsync(request) == DialogChoice.Confirm;

    /// <summary>Three-way answer — the shape <see cref="ConfirmAsync(DialogRequest)"/> cannot express. <see cref="DialogChoice.Cancel"/>&#160;on the stock path also covers "No".</summary>
    public static Task<DialogChoice> ChooseAsync(DialogRequest request)
        => DialogSink?.Invoke(request) ?? Task.FromResult(MessageBox.Show(request.Body, request.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes ? DialogChoice.Confirm : DialogChoice.Cancel);

    /// <summary>Compatibility surface for the call sites that predate the request object.</summary>
    public static Task<bool> ConfirmAsync(string title, string body, string confirmText, bool danger = false, IReadOnlyList<string>? details = null, string? note = null)
        => ConfirmAsync(new DialogRequest { Title = title, Body = body, ConfirmText = confirmText, Danger = danger, Details = details ?? [], Note = note });

    public static Task InfoAsync(string title, string body, IReadOnlyList<string>? details = null)
        => ConfirmAsync(new DialogRequest { Title = title, Body = body, ConfirmText = "Close", CancelText = null!, Details = details ?? [] });

    /// <summary>Invoked when the user agrees to relaunch as administrator.</summary>
    public static Action? RestartElevatedSink { get; set; }

    /// <summary>Gate for actions that need administrator rights: true when already elevated, otherwise offers the
    /// elevated relaunch and returns false.</summary>
    public static async Task<bool> EnsureElevatedAsync(string? body = null)
    {
        // Confirming the dialog still returns false: the current process stays unelevated, and the
        // relaunch through RestartElevatedSink does the work.
        if (App.Host.Elevated) return true;
        if (await ChooseAsync(new DialogRequest
        {
            Title = "Administrator rights required",
            Body = body ?? "This optimization requires administrator privileges.",
            ConfirmText = "Continue as administrator",
            CancelText = "Cancel",
            Compact = true, Glyph = "\uEA18"
        }) == DialogChoice.Confirm)
            RestartElevatedSink?.Invoke();
        return false;
    }

    /// <summary>
    /// Unlike Ui, this requires a running application and always queues the action, even when
    /// already on the UI thread, so the caller can await it.
    /// </summary>
    public static Task OnUi(Action action)
    {
        return Application.Current!.Dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>Run <paramref name="a"/>&#160;on the UI thread; called from any thread. Does nothing when there is no application.</summary>
    static void Ui(Action a)
    {
        Dispatcher? disp = Application.Current?.Dispatcher;
        if (disp is null) return;
        // Runs inline on the UI thread to keep ordering with surrounding UI work. Otherwise it is
        // queued without waiting for it.
        if (disp.CheckAccess()) a();
        else disp.BeginInvoke(a);
    }
}
