/*
 * Two immutable records, each pairing an outcome value with an optional message.
 */
namespace Tweaker.Runtime.Account;

public sealed record RedeemResult(RedeemOutcome Outcome, string? Message = null);

public sealed record DeactivateResult(DeactivateOutcome Outcome, string? Message = null);
