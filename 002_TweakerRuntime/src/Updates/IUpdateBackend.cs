/*
 * Describes an update source: CheckAsync on a channel returns an UpdateOffer, which DownloadAsync
 * (reporting int progress) and ApplyAndRestart then take.
 */
namespace Tweaker.Runtime.Updates;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IUpdateBackend
{
    bool IsInstalled { get; }
    string? CurrentVersion { get; }
    string? PendingVersion { get; }
    long? FreeDownloadSpace { get; }

    Task<UpdateOffer> CheckAsync(UpdateChannel channel, CancellationToken ct);
    Task DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken ct);
    /// <summary>
    /// Synchronous and takes no cancellation token, unlike the other two calls.
    /// </summary>
    void ApplyAndRestart(UpdateOffer offer);
}
