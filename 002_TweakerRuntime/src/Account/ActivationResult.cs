namespace Tweaker.Runtime.Account;

/// <summary>
/// One enrollment attempt's outcome.
/// </summary>
public sealed record ActivationResult(ActivationOutcome Outcome, string? Message = null);
