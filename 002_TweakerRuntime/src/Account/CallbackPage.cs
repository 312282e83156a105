/*
 * Builds the browser response for the sign-in redirect. The callback decides the page kind, and
 * the kind picks the HTTP status line, the security policy header and a small static HTML page. A
 * missing callback counts as not found, a denied consent as cancelled and any other error as
 * failed.
 */
namespace Tweaker.Runtime.Account;

/// <summary>The page the browser shows after the sign-in redirect: self-contained, no scripts and
/// no external resources.</summary>
public static class CallbackPage
{
    /// <summary>
    /// access_denied is checked before the general error case, so a user who declines sees
    /// Cancelled with status 200 instead of a failure.
    /// </summary>
    public static CallbackPageKind For(OAuthCallback? callback) => callback switch
    {
        null => CallbackPageKind.NotFound,
        { Error: "access_denied" } => CallbackPageKind.Cancelled,
        { Error: not null } => CallbackPageKind.Failed,
        _ => CallbackPageKind.Success,
    };

    public static string Status(CallbackPageKind kind) => kind switch
    {
        CallbackPageKind.Failed => "400 Bad Request",
        CallbackPageKind.NotFound => "404 Not Found",
        _ => "200 OK",
    };

    /// <summary>Inline styles only; nothing may be loaded, framed or submitted.</summary>
    public static string ContentSecurityPolicy(CallbackPageKind kind) =>
        "default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    public static string Html(CallbackPageKind kind)
    {
        // Title and text are fixed strings for each kind; nothing from the callback goes into the
        // markup.
        var (title, text) = kind switch
        {
            CallbackPageKind.Success => ("You are signed in", "You can close this tab and return to the app."),
            CallbackPageKind.Cancelled => ("Sign-in cancelled", "Nothing was changed. You can close this tab."),
            CallbackPageKind.Failed => ("Sign-in failed", "Return to the app and try again."),
            _ => ("Not found", "This address only receives the sign-in answer."),
        };
        return "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">"
            + $"<title>{title}</title><style>"
            + "body{margin:0;min-height:100vh;display:grid;place-items:center;background:#111318;color:#e8eaf0;"
            + "font:16px/1.5 'Segoe UI',system-ui,sans-serif}main{max-width:28rem;padding:2rem;text-align:center}"
            + "h1{font-size:1.4rem;margin:0 0 .5rem}p{margin:0;color:#a9afbd}</style></head><body><main>"
            + $"<h1>{title}</h1><p>{text}</p></main></body></html>";
    }
}
