using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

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
