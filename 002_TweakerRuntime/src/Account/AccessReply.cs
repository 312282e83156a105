/*
 * Immutable access-check result where only Kind is required and every other field defaults to null
 * or false.
 */
namespace Tweaker.Runtime.Account;

public sealed record AccessReply(
    AccessReplyKind Kind,
    string? Status = null,
    string? Message = null,
    string? OfflineToken = null,
    string? DeviceName = null,
    DateTimeOffset? ServerTime = null,
    bool ServerAnswered = false)
{
    /// <summary>
    /// Prints only Kind and Status, leaving the token, device name and time out of the text.
    /// </summary>
    public override string ToString() => $"AccessReply({Kind}, {Status})";
}
