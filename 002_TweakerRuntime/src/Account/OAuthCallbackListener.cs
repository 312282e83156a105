using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace Tweaker.Runtime.Account;

/// <summary>Opens the provider's sign-in page.</summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Implementations receive the full sign-in address, which is opened in the user's browser.
    /// </summary>
    void Open(Uri uri);
}

/// <summary>Gives the identity of this PC.</summary>
public interface IDeviceIdentityService
{
    /// <summary>
    /// Callers pass the returned identity to the license service when verifying access or
    /// deactivating this device.
    /// </summary>
    Task<DeviceIdentity> GetAsync();
}

/// <summary>Calls to the licence server.</summary>
public interface ILicenseService
{
    /// <summary>Links a key to the account.</summary>
    Task<RedeemResult> RedeemAsync(string accessToken, string licenseKey,
        CancellationToken ct = default);

    /// <summary>Checks access for the account and the device <paramref name="device"/>.</summary>
    Task<AccessReply> VerifyAccessAsync(string accessToken, DeviceIdentity device,
        CancellationToken ct = default);

    /// <summary>Removes the device <paramref name="device"/> from the account.</summary>
    Task<DeactivateResult> DeactivateDeviceAsync(string accessToken, DeviceIdentity device,
        CancellationToken ct = default);
}

/// <summary>Listener for the OAuth callback.</summary>
/// <remarks>
/// The provider sends the user back to <c>http://127.0.0.1:{port}{path}</c>; the address bar then
/// holds no password, only a one-time code that is then exchanged for a session.
/// </remarks>
public sealed class OAuthCallbackListener : IDisposable
{
    /// <summary>
    /// Caps how much of one request is read, so a client that never ends its headers cannot grow
    /// memory without bound.
    /// </summary>
    private const int MaxRequestBytes = 16 * 1024;

    private readonly TcpListener _listener;
    private readonly string _path;
    private readonly int _port;

    private OAuthCallbackListener(TcpListener listener, int port, string path)
    {
        _listener = listener;
        _port = port;
        _path = path;
    }

    /// <summary>Listens on loopback. A port in use gives <see cref="CallbackPortInUseException"/>.</summary>
    public static OAuthCallbackListener Start(int port, string path)
    {
        // Binding to loopback only keeps the callback port unreachable from other machines;
        // exclusive use stops another process sharing the port.
        var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
        try
        {
            // A backlog of four is enough, since connections are handled one at a time.
            listener.Start(4);
        }
        catch (SocketException ex) when (ex.SocketErrorCode is
            SocketError.AddressAlreadyInUse or SocketError.AccessDenied)
        {
            // Both errors mean the port cannot be ours, so callers get one exception type carrying
            // the port number.
            throw new CallbackPortInUseException(port, ex);
        }
        return new OAuthCallbackListener(listener, port, path);
    }

    /// <summary>Waits for the return from the browser, with a timeout. The code is returned, never written anywhere.</summary>
    public async Task<OAuthCallback> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers the whole wait, including every rejected connection, so stray
        // requests cannot extend it.
        deadline.CancelAfter(timeout);
        try
        {
            // Keeps accepting until a request parses as a real callback; favicon or wrong-path
            // requests get a page and are skipped.
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync(deadline.Token);
                var callback = await HandleAsync(client, deadline.Token);
                if (callback is not null)
                {
                    return callback;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal deadline becomes a timeout; cancellation by the caller propagates
            // unchanged.
            throw new TimeoutException("The sign-in in the browser was not completed in time.");
        }
    }

    private async Task<OAuthCallback?> HandleAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            await using var stream = client.GetStream();

            // A slow client holds the listener for ten seconds at most.
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Ten seconds per connection, also bounded by the overall deadline through the linked
            // token.
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(10));

            var target = await ReadRequestTargetAsync(stream, requestTimeout.Token);
            var callback = target is null ? null : Parse(target, _path);

            // A response is sent even when the callback is null, so the browser always gets a page
            // instead of hanging.
            await RespondAsync(stream, callback, requestTimeout.Token);
            return callback;
        }
        catch (Exception ex) when (ex is IOException or SocketException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A broken or slow connection is dropped and the loop keeps listening; cancellation of
            // the overall wait still escapes.
            return null;
        }
    }

    /// <summary>Reads the request up to the end of its headers, but no more than <see cref="MaxRequestBytes"/>,
    /// and returns the target of the GET request line.</summary>
    private static async Task<string?> ReadRequestTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[MaxRequestBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            // Reads into the free tail of the buffer; when the buffer is full the loop ends even
            // without a blank line.
            var read = await stream.ReadAsync(buffer.AsMemory(length), ct);
            // Zero means the peer closed the stream; whatever was read is still parsed.
            if (read == 0)
            {
                break;
            }
            length += read;

            var head = Encoding.ASCII.GetString(buffer, 0, length);
            // A blank line ends the headers, so there is no need to wait for more data.
            if (head.Contains("\r\n\r\n", StringComparison.Ordinal))
            {
                break;
            }
        }

        // Only the first line matters, for example "GET /callback?code=abc HTTP/1.1" gives three
        // parts.
        var requestLine = Encoding.ASCII
            .GetString(buffer, 0, length)
            .Split("\r\n", 2)[0]
            .Split(' ');

        // The request line alone is enough for routing; there may be no body.
        return requestLine is { Length: 3 }
               && requestLine[0] == "GET"
               && requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
                   ? requestLine[1]
                   : null;
    }

    /// <summary>Parses the return address. Another path, or a request with neither a code nor an error, gives <c>null</c>.</summary>
    internal static OAuthCallback? Parse(string target, string path)
    {
        var separator = target.IndexOf('?');
        var requestPath = separator < 0 ? target : target[..separator];
        // The path must match exactly and is case sensitive; a query alone cannot make another
        // path match.
        if (!string.Equals(requestPath, path, StringComparison.Ordinal))
        {
            return null;
        }

        var query = HttpUtility.ParseQueryString(separator < 0 ? "" : target[(separator + 1)..]);
        var code = query["code"];
        // Either error name is accepted as the error value.
        var error = query["error"] ?? query["error_code"];
        // A request with neither a code nor an error is not a callback, so the wait continues.
        if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(error))
        {
            return null;
        }

        // A code that is too long or holds white space is not accepted.
        if (code is not null && (code.Length > 512 || code.Any(char.IsWhiteSpace)))
        {
            // Such a code is treated as no callback, so the listener keeps waiting rather than
            // failing.
            return null;
        }

        // The code can be null here when only an error came back; the description is optional.
        return new OAuthCallback(code, error, query["error_description"]);
    }

    /// <summary>Sends the browser the result page; the connection is closed after the answer.</summary>
    private static async Task RespondAsync(NetworkStream stream, OAuthCallback? callback, CancellationToken ct)
    {
        var kind = CallbackPage.For(callback);
        var body = Encoding.UTF8.GetBytes(CallbackPage.Html(kind));
        // The Content-Length is the UTF-8 byte count of the body, not its character count.
        var head =
            $"HTTP/1.1 {CallbackPage.Status(kind)}\r\n" +
            $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
            $"Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
            $"Content-Security-Policy: {CallbackPage.ContentSecurityPolicy(kind)}\r\n" +
            "Referrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";

        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await stream.WriteAsync(body, ct);
    }

    /// <summary>
    /// Stopping the listener frees the port; a pending accept then fails.
    /// </summary>
    public void Dispose() => _listener.Stop();

    public override string ToString() => $"OAuthCallbackListener(127.0.0.1:{_port}{_path})";
}
