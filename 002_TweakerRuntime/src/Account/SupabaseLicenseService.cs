/*
 * Redeems a pasted licence key, asks the server whether this account may use this PC, and releases
 * a device, each as a bearer-authenticated JSON POST to a relative function path on the shared
 * client. PostAsync sends the request and hands back the status with the body as a JSON object or
 * null. The Classify methods and the switch in DeactivateDeviceAsync turn status and structured
 * fields into fixed outcomes. Transport failures and timeouts become unreachable or network
 * results, but cancellation by the caller's own token propagates as an exception. Server text only
 * reaches result messages after Clean has flattened it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Tweaker.Runtime.Account;

/// <summary>
/// Redeems the license key the buyer pastes after checkout, and asks the
/// server whether this account may use the software on this PC.
/// </summary>
public sealed class SupabaseLicenseService : ILicenseService
{
	/// <summary>
	/// Counted after trimming, so surrounding spaces do not count against the limit.
	/// </summary>
	public const int MaxKeyLength = 128;

	private readonly HttpClient http;

	public SupabaseLicenseService(HttpClient http)
		=> this.http = http;

	public async Task<RedeemResult> RedeemAsync(string accessToken, string licenseKey, CancellationToken ct = default)
	{
		var key = licenseKey.Trim();
		// Checked locally before any request: "  ABC-123  " trims to seven characters and passes;
		// "AB C" fails on the inner space; blank input trims to empty and fails.
		if (key.Length == 0 || key.Length > MaxKeyLength || key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
			return new RedeemResult(RedeemOutcome.InvalidKey, "That does not look like a license key.");

		try
		{
			var (status, body) = await PostAsync("functions/v1/redeem-license", accessToken, new RedeemRequest(key), ct);
			return ClassifyRedeem(status, body);
		}
		catch (Exception ex) when (IsNetwork(ex, ct))
		{
			return new RedeemResult(RedeemOutcome.NetworkError, "The license server could not be reached.");
		}
	}

	public async Task<AccessReply> VerifyAccessAsync(string accessToken, DeviceIdentity device, CancellationToken ct = default)
	{
		try
		{
			var (status, body) = await PostAsync("functions/v1/verify-access", accessToken,
				new VerifyRequest(device.Hash, device.Name), ct);
			return ClassifyAccess(status, body);
		}
		catch (Exception ex) when (IsNetwork(ex, ct))
		{
			return new AccessReply(AccessReplyKind.Unreachable, null, "The license server could not be reached.",
				null, null, null, false);
		}
	}

	public async Task<DeactivateResult> DeactivateDeviceAsync(string accessToken, DeviceIdentity device, CancellationToken ct = default)
	{
		try
		{
			var (status, body) = await PostAsync("functions/v1/deactivate-device", accessToken,
				new DeactivateRequest(device.Hash), ct);
			var reason = Message(body);
			// Arms match in order, so a 404 carrying code NO_DEVICE is NoDevice, while any other
			// 404 falls to Unreachable; an OK without released set to true reaches Failed.
			return status switch
			{
				HttpStatusCode.OK when Flag(body, "released") == true
					=> new DeactivateResult(DeactivateOutcome.Deactivated),
				// Conflict: the wrong device sent the request. NotFound/NO_DEVICE:
				// the device is already gone. Either way the server is asking us
				// to reconcile, not to fail.
				HttpStatusCode.Conflict => new DeactivateResult(DeactivateOutcome.NotThisDevice, reason),
				HttpStatusCode.NotFound when Text(body, "code") == "NO_DEVICE"
					=> new DeactivateResult(DeactivateOutcome.NoDevice, reason),
				HttpStatusCode.Unauthorized => new DeactivateResult(DeactivateOutcome.Unauthorized, reason),
				HttpStatusCode.TooManyRequests or HttpStatusCode.NotFound or >= HttpStatusCode.InternalServerError
					=> new DeactivateResult(DeactivateOutcome.Unreachable,
						reason ?? "The license server is not available right now."),
				_ => new DeactivateResult(DeactivateOutcome.Failed,
					reason ?? "Unexpected answer from the license server."),
			};
		}
		catch (Exception ex) when (IsNetwork(ex, ct))
		{
			return new DeactivateResult(DeactivateOutcome.Unreachable, "The license server could not be reached.");
		}
	}

	// The answer to verify-access, decided the way the redeem answer is: a fixed
	// mapping, never guessed at from the prose.
	internal static AccessReply ClassifyAccess(HttpStatusCode status, JsonElement? body)
	{
		var message = Message(body);
		switch (status)
		{
			// OK means Allowed only when allowed is true, status is "active" and offlineToken is
			// non-empty; any other OK body is Malformed.
			case HttpStatusCode.OK:
			{
				if (Flag(body, "allowed") == true && Text(body, "status") == "active")
				{
					var token = Text(body, "offlineToken");
					if (!string.IsNullOrEmpty(token))
					{
						string? name = null;
						if (body is { } element && element.TryGetProperty("device", out var device) && device.ValueKind == JsonValueKind.Object)
							name = Text(device, "name");
						// A serverTime without an offset is read as UTC; a missing or unparseable
						// value leaves this null rather than failing the reply.
						DateTimeOffset? expiry = DateTimeOffset.TryParse(
							Text(body, "serverTime"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
							? parsed : null;
						return new AccessReply(AccessReplyKind.Allowed, "active", null, token, Clean(name), expiry, false);
					}
				}
				return new AccessReply(AccessReplyKind.Malformed, null, "Unexpected answer from the license server.", null, null, null, false);
			}
			// A 409 without the DEVICE_LIMIT code matches no case and is not in the retry list, so
			// it ends as Malformed.
			case HttpStatusCode.Conflict when Text(body, "code") == "DEVICE_LIMIT":
				return new AccessReply(AccessReplyKind.DeviceLimit, "active", message, null, null, null, false);
			case HttpStatusCode.Forbidden when Flag(body, "allowed") == false:
				// Only five fixed words reach the reply: "REVOKED" lowercases to "revoked", while
				// "paused" or a missing status becomes "inactive".
				var state = (Text(body, "status") ?? "").ToLowerInvariant();
				var reason = state switch
				{
					"refunded" => "refunded",
					"revoked" => "revoked",
					"expired" => "expired",
					"none" => "none",
					_ => "inactive",
				};
				return new AccessReply(AccessReplyKind.Denied, reason, message, null, null, null, false);
			case HttpStatusCode.Unauthorized:
				return new AccessReply(AccessReplyKind.Unauthorized, null, message, null, null, null, false);
			default:
				// The only reply built with its final flag true: 5xx, 404, 408 and 429; a plain
				// 400 falls through to Malformed.
				if ((int)status >= 500
					|| status is HttpStatusCode.NotFound or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
					return new AccessReply(AccessReplyKind.Unreachable, null,
						message ?? $"The license server answered {(int)status}.", null, null, null, true);
				break;
		}
		return new AccessReply(AccessReplyKind.Malformed, null, message ?? $"Unexpected answer from the license server ({(int)status}).", null, null, null, false);
	}

	// The only place an outcome is decided: the status code and the structured
	// fields the server wrote to answer this account.
	//
	// The reason words are consulted only when no code is present, on an
	// answer that is not a success.
	internal static RedeemResult ClassifyRedeem(HttpStatusCode status, JsonElement? body)
	{
		var code = Text(body, "code")?.ToUpperInvariant();
		var error = Text(body, "error");
		var message = Message(body);
		// Failure flags only count as literal JSON false; a missing flag or the string "false"
		// leaves failed unset.
		var failed = error != null || Flag(body, "success") == false || Flag(body, "ok") == false;
		var reason = $"{code} {error} {Text(body, "status")} {Text(body, "message")}".ToLowerInvariant();

		// Checks run in this order and the first match wins; a 404 without the NOT_FOUND code
		// skips this and later ends as InvalidKey.
		if (status == HttpStatusCode.NotFound && code == "NOT_FOUND")
			return new RedeemResult(RedeemOutcome.Unavailable, "License activation is not available right now.");

		if (status == HttpStatusCode.Unauthorized || code == "UNAUTHORIZED")
			return new RedeemResult(RedeemOutcome.SignInRequired, message);

		if ((int)status >= 500 || status == HttpStatusCode.TooManyRequests
			|| code == "PROVIDER_UNAVAILABLE" || code == "SERVER_ERROR" || code == "RATE_LIMITED")
			return new RedeemResult(RedeemOutcome.NetworkError,
				message ?? $"The license server answered {(int)status}. Try again later.");

		// The word search runs only without a code on a failed answer: a 400 with error "Key
		// already linked" gives failed true, the reason contains "already", so AlreadyLinked.
		if (code == "ALREADY_LINKED"
			|| (code == null && (status == HttpStatusCode.Conflict
				|| (failed && AlreadyLinkedWords.Any(reason.Contains)))))
			return new RedeemResult(RedeemOutcome.AlreadyLinked, message);

		if (code == "INVALID_KEY")
			return new RedeemResult(RedeemOutcome.InvalidKey, message);

		// Any code not handled above counts as a refusal on a 4xx or higher; on a 2xx it does not
		// stop acceptance.
		if (code is "REFUNDED" or "REVOKED" or "EXPIRED" or "ACCOUNT_ALREADY_LICENSED"
			|| (code != null && (int)status >= 400))
			return new RedeemResult(RedeemOutcome.Refused, message);

		// A 2xx with no body, or one without failure flags, is accepted; a 200 with success false
		// continues below and ends as InvalidKey.
		if ((int)status is >= 200 and < 300 && !failed)
			return new RedeemResult(RedeemOutcome.Accepted);

		// What is left: any 4xx or flagged failure is treated as a bad key; for example a 3xx
		// without flags becomes NetworkError.
		return (int)status is >= 400 and < 500 || failed
			? new RedeemResult(RedeemOutcome.InvalidKey, message)
			: new RedeemResult(RedeemOutcome.NetworkError, message ?? "Unexpected answer from the license server.");
	}

	private async Task<(HttpStatusCode Status, JsonElement? Body)> PostAsync(
		string path, string accessToken, object body, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		// ResponseContentRead buffers the whole body before SendAsync completes, so it can still
		// be read inside this using.
		using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
		return (response.StatusCode, await ReadBodyAsync(response, ct));
	}

	/// <summary>
	/// A timeout from the client arrives as a cancellation while the caller's token is not
	/// cancelled, so it counts as unreachable; cancellation by the caller is rethrown.
	/// </summary>
	private static bool IsNetwork(Exception ex, CancellationToken ct)
		=> ex is HttpRequestException or IOException
			|| (ex is TaskCanceledException or OperationCanceledException && !ct.IsCancellationRequested);

	private static async Task<JsonElement?> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
	{
		try
		{
			var text = await response.Content.ReadAsStringAsync(ct);
			// An empty body or one over 65536 characters is ignored, as is a root that is not an
			// object, such as an array.
			if (text.Length is > 65536 or 0)
				return null;
			using var document = JsonDocument.Parse(text);
			// Clone keeps the element usable after the document is disposed at the end of the
			// using.
			return document.RootElement.ValueKind == JsonValueKind.Object
				? document.RootElement.Clone() : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	private static string? Message(JsonElement? body)
		=> Clean(Text(body, "error") ?? Text(body, "message"));

	// Single line, visible characters, bounded. The services are instances this
	// product does not control, so the text is never handed to a window as-is.
	private static string? Clean(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;
		var flattened = new string(text.Where(c => !char.IsControl(c)).Take(200).ToArray()).Trim();
		return flattened.Length == 0 ? null : flattened;
	}

	/// <summary>
	/// Only string-valued properties count; a number or null value yields null, while an empty
	/// string is returned as is.
	/// </summary>
	private static string? Text(JsonElement? body, string name)
		=> body is { } element
			&& element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty(name, out var value)
			&& value.ValueKind == JsonValueKind.String
			? value.GetString() : null;

	private static bool? Flag(JsonElement? body, string name)
		=> body is { } element
			&& element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty(name, out var value)
			&& value.ValueKind is JsonValueKind.True or JsonValueKind.False
			? value.GetBoolean() : null;

	private static readonly string[] AlreadyLinkedWords =
		["already", "another account", "linked", "in use", "activation limit"];

	private sealed record RedeemRequest([property: JsonPropertyName("licenseKey")] string LicenseKey);
	private sealed record VerifyRequest(
		[property: JsonPropertyName("deviceHash")] string DeviceHash,
		[property: JsonPropertyName("deviceName")] string DeviceName);
	private sealed record DeactivateRequest([property: JsonPropertyName("deviceHash")] string DeviceHash);
}
