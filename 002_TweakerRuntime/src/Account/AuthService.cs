using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tweaker.Core.Logging;

namespace Tweaker.Runtime.Account;

/// <summary>
/// Any of the three parts may be absent; which are set depends on what the sign-in redirect
/// carried.
/// </summary>
public sealed record OAuthCallback(string? Code, string? Error, string? ErrorDescription);

/// <summary>
/// Thrown when the loopback port that should receive the sign-in answer is
/// taken by another program.
/// </summary>
public sealed class CallbackPortInUseException(int port, Exception inner)
	: InvalidOperationException($"Port {port} is in use by another program, so the sign-in cannot receive its answer.", inner);

/// <summary>
/// The account session. Sign-in runs in the system browser with PKCE: the provider's answer comes
/// back to a loopback listener as a one-time code, which is exchanged here for a session. The
/// session is kept encrypted by <see cref="SecureSessionStore"/>, refreshed before it expires, and
/// ended on the server at sign-out. All paths are relative to the HTTP client's base address.
/// </summary>
public sealed class AuthService : IDisposable
{
	/// <summary>A token this close to its expiry is refreshed before it is handed out.</summary>
	private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

	private readonly HttpClient _http;
	private readonly SecureSessionStore _store;
	private readonly IBrowserLauncher _browser;
	private readonly ILog _log;
	private readonly int _callbackPort;
	private readonly TimeProvider _time;
	// One refresh at a time: a refresh token is used once, and concurrent callers share the result.
	private readonly SemaphoreSlim _refresh = new(1, 1);
	private readonly Lock _lock = new();
	private AccountSession? _session;
	private AuthState _state = new(AuthStatus.SignedOut);
	private CancellationTokenSource? _signIn;

	public AuthService(HttpClient http, SecureSessionStore store, IBrowserLauncher browser, ILog log,
		int callbackPort, TimeProvider? time = null)
	{
		_http = http;
		_store = store;
		_browser = browser;
		_log = log;
		_callbackPort = callbackPort;
		_time = time ?? TimeProvider.System;
		NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
	}

	public AuthState State { get { lock (_lock) return _state; } }

	public event Action<AuthState>? StateChanged;

	private AccountSession? Session { get { lock (_lock) return _session; } }

	/// <summary>
	/// The one client for the auth and licence services: their relative paths resolve against its
	/// base address, and every request carries the publishable key. The base address is the
	/// argument, else the TWEAKER_ACCOUNT_URL environment variable (a local stand-in, say), else
	/// <see cref="AccountConfig.SupabaseUrl"/>.
	/// </summary>
	public static HttpClient CreateHttpClient(HttpMessageHandler? handler, string? baseAddress = null)
	{
		var root = baseAddress
			?? (Environment.GetEnvironmentVariable("TWEAKER_ACCOUNT_URL") is { Length: > 0 } setting ? setting : AccountConfig.SupabaseUrl);
		var http = handler is null ? new HttpClient() : new HttpClient(handler);
		http.BaseAddress = new Uri(root.TrimEnd('/') + "/");
		http.Timeout = TimeSpan.FromSeconds(20);
		http.DefaultRequestHeaders.Add("apikey", AccountConfig.PublishableKey);
		return http;
	}

	/// <summary>Loads the stored session; one that is about to expire is refreshed first.</summary>
	public async Task RestoreAsync()
	{
		SetState(new AuthState(AuthStatus.Restoring));
		var session = _store.Load();
		if (session is null)
		{
			SetState(new AuthState(AuthStatus.SignedOut));
			return;
		}
		lock (_lock) _session = session;
		if (session.ExpiresWithin(RefreshMargin))
			await RefreshAsync(session); // publishes SignedIn, SignedIn offline or SignedOut
		else
			SetState(new AuthState(AuthStatus.SignedIn, session.User));
	}

	/// <summary>
	/// A current access token, refreshed when needed; null when signed out or the session was
	/// rejected. When only the network is down the stale token is returned, so the licence check
	/// still runs and reaches its offline path.
	/// </summary>
	public async Task<string?> GetAccessTokenAsync()
	{
		if (Session is not { } session) return null;
		if (!session.ExpiresWithin(RefreshMargin)) return session.AccessToken;
		return await RefreshAsync(session) switch
		{
			RefreshOutcome.Refreshed => Session?.AccessToken,
			RefreshOutcome.Offline => session.AccessToken,
			_ => null,
		};
	}

	/// <summary>Refreshes now, whatever the expiry says (the server refused the token).</summary>
	public Task<RefreshOutcome> ForceRefreshAsync()
		=> Session is { } session ? RefreshAsync(session) : Task.FromResult(RefreshOutcome.Rejected);

	/// <summary>
	/// Opens the provider's sign-in page and waits for the code on the loopback port. Never throws:
	/// every failure ends signed out with a message.
	/// </summary>
	public async Task SignInAsync(OAuthProvider provider)
	{
		CancellationTokenSource cts;
		lock (_lock)
		{
			// One sign-in at a time; a second click while the browser is open does nothing.
			if (_signIn is not null || _state.IsSignedIn) return;
			cts = _signIn = new CancellationTokenSource();
		}
		var name = provider.ToString().ToLowerInvariant();
		try
		{
			var verifier = Pkce.CreateVerifier();
			using var listener = OAuthCallbackListener.Start(_callbackPort, AccountConfig.CallbackPath);
			SetState(new AuthState(AuthStatus.WaitingForBrowser));
			var redirect = $"http://127.0.0.1:{_callbackPort}{AccountConfig.CallbackPath}";
			try
			{
				_browser.Open(new Uri(_http.BaseAddress!, $"auth/v1/authorize?provider={name}"
					+ $"&redirect_to={Uri.EscapeDataString(redirect)}"
					+ $"&code_challenge={Pkce.Challenge(verifier)}&code_challenge_method=s256"));
			}
			catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
			{
				SetState(new AuthState(AuthStatus.SignedOut, Message: "The browser could not be opened: " + ex.Message));
				return;
			}

			var callback = await listener.WaitAsync(AccountConfig.SignInTimeout, cts.Token);
			if (callback.Code is null)
			{
				SetState(new AuthState(AuthStatus.SignedOut, Message: callback.Error == "access_denied"
					? "Sign-in was cancelled."
					: "Sign-in failed: " + (callback.ErrorDescription ?? callback.Error)));
				return;
			}

			SetState(new AuthState(AuthStatus.Exchanging));
			var answer = await PostTokenAsync("pkce",
				new() { ["auth_code"] = callback.Code, ["code_verifier"] = verifier }, cts.Token);
			if (ToSession(answer.Reply, null, name) is not { } session)
			{
				SetState(new AuthState(AuthStatus.SignedOut, Message: "Sign-in failed: "
					+ (answer.Error ?? $"unexpected answer from the sign-in server ({(int)answer.Status})")));
				return;
			}
			lock (_lock)
			{
				_session = session;
				Store(session);
			}
			_log.Info($"signed in: {session}");
			SetState(new AuthState(AuthStatus.SignedIn, session.User, "Signed in"));
		}
		catch (CallbackPortInUseException ex)
		{
			SetState(new AuthState(AuthStatus.SignedOut, Message: ex.Message));
		}
		catch (OperationCanceledException) when (cts.IsCancellationRequested)
		{
			SetState(new AuthState(AuthStatus.SignedOut, Message: "Sign-in was cancelled."));
		}
		catch (TimeoutException ex)
		{
			SetState(new AuthState(AuthStatus.SignedOut, Message: ex.Message));
		}
		catch (Exception ex) when (IsNetwork(ex))
		{
			_log.Warn("sign-in exchange failed", ex);
			SetState(new AuthState(AuthStatus.SignedOut, Message: "The sign-in server could not be reached."));
		}
		finally
		{
			lock (_lock) _signIn = null;
			cts.Dispose();
		}
	}

	/// <summary>Stops waiting for the browser; the pending sign-in ends signed out.</summary>
	public void CancelSignIn()
	{
		lock (_lock) _signIn?.Cancel();
	}

	/// <summary>Forgets the session on this PC at once, then ends it on the server (best effort).</summary>
	public async Task SignOutAsync()
	{
		CancelSignIn();
		AccountSession? session;
		lock (_lock)
		{
			session = _session;
			_session = null;
			_store.Clear();
		}
		if (session is not null)
		{
			SetState(new AuthState(AuthStatus.SigningOut));
			try
			{
				using var request = new HttpRequestMessage(HttpMethod.Post, "auth/v1/logout");
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
				using var response = await _http.SendAsync(request, timeout.Token);
			}
			catch (Exception ex) when (IsNetwork(ex))
			{
				// The session is already gone from this PC; the server lets it expire.
				_log.Info("server sign-out not reached: " + ex.GetType().Name);
			}
		}
		_log.Info("signed out");
		SetState(new AuthState(AuthStatus.SignedOut, Message: "Signed out"));
	}

	private async Task<RefreshOutcome> RefreshAsync(AccountSession stale)
	{
		await _refresh.WaitAsync();
		try
		{
			if (Session is not { } current) return RefreshOutcome.Rejected;
			// Another caller refreshed while this one waited.
			if (!ReferenceEquals(current, stale)) return RefreshOutcome.Refreshed;

			(HttpStatusCode Status, TokenReply? Reply, string? Error) answer;
			try
			{
				answer = await PostTokenAsync("refresh_token", new() { ["refresh_token"] = current.RefreshToken }, CancellationToken.None);
			}
			catch (Exception ex) when (IsNetwork(ex))
			{
				return GoneOffline(current);
			}

			if (answer.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
			{
				_log.Warn($"session refresh rejected ({(int)answer.Status}): {answer.Error}");
				lock (_lock)
				{
					// Signed out or signed in anew meanwhile: nothing of this session is left to end.
					if (!ReferenceEquals(_session, current)) return RefreshOutcome.Rejected;
					_session = null;
					_store.Clear();
				}
				SetState(new AuthState(AuthStatus.SignedOut, Message: "Your session has ended. Sign in again."));
				return RefreshOutcome.Rejected;
			}
			// A server error or an unreadable answer is not a verdict on the session.
			if (ToSession(answer.Reply, current.User, current.User.Provider) is not { } fresh) return GoneOffline(current);

			lock (_lock)
			{
				if (!ReferenceEquals(_session, current)) return RefreshOutcome.Rejected;
				_session = fresh;
				Store(fresh);
			}
			if (State is not { IsSignedIn: true, Offline: false } state || state.User != fresh.User)
				SetState(new AuthState(AuthStatus.SignedIn, fresh.User));
			return RefreshOutcome.Refreshed;
		}
		finally
		{
			_refresh.Release();
		}
	}

	/// <summary>The session stays in use, marked offline until a refresh gets through.</summary>
	private RefreshOutcome GoneOffline(AccountSession session)
	{
		if (State is { Status: AuthStatus.Restoring } or { IsSignedIn: true, Offline: false })
			SetState(new AuthState(AuthStatus.SignedIn, session.User, Offline: true));
		return RefreshOutcome.Offline;
	}

	/// <summary>A session that cannot be written stays in use for this run.</summary>
	private void Store(AccountSession session)
	{
		try
		{
			_store.Save(session);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
		{
			_log.Warn("session could not be stored", ex);
		}
	}

	private async Task<(HttpStatusCode Status, TokenReply? Reply, string? Error)> PostTokenAsync(
		string grant, Dictionary<string, string> body, CancellationToken ct)
	{
		using var response = await _http.PostAsJsonAsync("auth/v1/token?grant_type=" + grant, body, ct);
		if (response.IsSuccessStatusCode)
			return (response.StatusCode, await ReadAsync<TokenReply>(response, ct), null);
		var problem = await ReadAsync<ErrorReply>(response, ct);
		return (response.StatusCode, null, problem?.ErrorDescription ?? problem?.Msg ?? problem?.Message ?? problem?.Error);
	}

	private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : class
	{
		try
		{
			return await response.Content.ReadFromJsonAsync<T>(ct);
		}
		catch (Exception ex) when (ex is JsonException or NotSupportedException)
		{
			return null;
		}
	}

	private AccountSession? ToSession(TokenReply? reply, AccountUser? previous, string? provider)
	{
		if (reply is not { AccessToken: { Length: > 0 } access, RefreshToken: { Length: > 0 } refresh, ExpiresIn: > 0 }
			|| (ToUser(reply.User, provider) ?? previous) is not { } user)
			return null;
		return new AccountSession(access, refresh, _time.GetUtcNow().AddSeconds(reply.ExpiresIn.Value), user);
	}

	/// <summary>The account from the auth service's user object; the provider in lower case.</summary>
	private static AccountUser? ToUser(JsonElement? json, string? provider)
	{
		if (json is not { ValueKind: JsonValueKind.Object } user || Text(user, "id") is not { } id) return null;
		var profile = user.TryGetProperty("user_metadata", out var m) ? m : default;
		var app = user.TryGetProperty("app_metadata", out var a) ? a : default;
		return new AccountUser(id, Text(user, "email"),
			Text(profile, "full_name") ?? Text(profile, "name"),
			Text(profile, "avatar_url") ?? Text(profile, "picture"),
			Text(app, "provider")?.ToLowerInvariant() ?? provider);
	}

	private static string? Text(JsonElement element, string name)
		=> element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
			&& value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null;

	private static bool IsNetwork(Exception ex) => ex is HttpRequestException or IOException or TaskCanceledException;

	/// <summary>Back online with a session kept only locally: a refresh confirms it, and the state
	/// change lets the licence check run again.</summary>
	private void OnNetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
	{
		if (e.IsAvailable && State is { IsSignedIn: true, Offline: true } && Session is { } session)
			_ = RefreshAsync(session);
	}

	private void SetState(AuthState state)
	{
		lock (_lock) _state = state;
		StateChanged?.Invoke(state);
	}

	public void Dispose()
	{
		NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
		CancelSignIn();
	}

	private sealed record TokenReply(
		[property: JsonPropertyName("access_token")] string? AccessToken,
		[property: JsonPropertyName("refresh_token")] string? RefreshToken,
		[property: JsonPropertyName("expires_in")] long? ExpiresIn,
		[property: JsonPropertyName("user")] JsonElement? User);

	private sealed record ErrorReply(
		[property: JsonPropertyName("error")] string? Error,
		[property: JsonPropertyName("error_description")] string? ErrorDescription,
		[property: JsonPropertyName("msg")] string? Msg,
		[property: JsonPropertyName("message")] string? Message);
}
