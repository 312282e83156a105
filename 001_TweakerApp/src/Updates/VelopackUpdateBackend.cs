using System.IO;
using Tweaker.Runtime.Updates;
using Velopack;

namespace Tweaker.App.Updates;

// AllowVersionDowngrade stays off: a downgrade could replace a newer install with an older one.
public sealed class VelopackUpdateBackend : IUpdateBackend
{
    readonly string? _source;
    UpdateManager _manager;
    UpdateChannel _channel;

    public VelopackUpdateBackend(string source, UpdateChannel channel)
    {
        // An unacceptable source is stored as null, which makes every check throw rather than
        // contact it.
        _source = IsAcceptable(source) ? source : null;
        _channel = channel;
        _manager = Create(channel);
    }

    // The feed is https or a local path. A UNC path would turn this exe into a remote-code path,
    // so it is refused.
    public static bool IsAcceptable(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return false;
        // Only https URIs pass; http, file and other schemes fall through to the path test.
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return true;
        // Relative paths are refused; a path beginning with two slashes of either kind is refused
        // as UNC.
        return Path.IsPathFullyQualified(source)
            && !source.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal);
    }

    public bool IsInstalled => _manager.IsInstalled;

    public string? CurrentVersion => _manager.CurrentVersion?.ToString() ?? AppVersion.Current;

    /// <summary>
    /// No pending version is reported outside an installed build.
    /// </summary>
    public string? PendingVersion =>
        !_manager.IsInstalled ? null : _manager.UpdatePendingRestart?.Version?.ToString();

    public long? FreeDownloadSpace
    {
        get
        {
            try
            {
                var root = Path.GetPathRoot(AppContext.BaseDirectory);
                // A null or empty root gives null, meaning free space is unknown rather than zero.
                return root is { Length: > 0 } ? new DriveInfo(root).AvailableFreeSpace : null;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public async Task<UpdateOffer?> CheckAsync(UpdateChannel channel, CancellationToken ct)
    {
        if (_source == null) throw new InvalidOperationException("This build has no valid update source.");
        if (channel != _channel)
        {
            // The feed is selected per manager, so switching needs a new one rather than hoping a
            // single manager follows the setting.
            _channel = channel;
            _manager = Create(channel);
        }

        var update = await _manager.CheckForUpdatesAsync().WaitAsync(ct);
        // Downgrades are ignored even if the feed offers one, as a second guard beside the option.
        if (update == null || update.IsDowngrade) return null;

        var release = update.TargetFullRelease;
        return new UpdateOffer(release.Version.ToString(), release.Size, update);
    }

    public Task DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken ct) =>
        _manager.DownloadUpdatesAsync((UpdateInfo)offer.Handle, progress, ct);

    public void ApplyAndRestart(UpdateOffer offer)
    {
        // Prefer the handle the check returned. UpdatePendingRestart persists between checks,
        // so relying on it alone would apply an older download chosen on a previous run.
        VelopackAsset? target = offer?.Handle is UpdateInfo info
            ? info.TargetFullRelease
            : _manager.UpdatePendingRestart;
        if (target == null) throw new InvalidOperationException("No downloaded update was found.");
        _manager.ApplyUpdatesAndRestart(target);
    }

    /// <summary>
    /// Without a valid source the manager still needs a URL; the reserved invalid domain never
    /// resolves, and CheckAsync throws before using it.
    /// </summary>
    UpdateManager Create(UpdateChannel channel) => new(_source ?? "https://invalid.invalid/",
        new UpdateOptions
        {
            ExplicitChannel = channel == UpdateChannel.Beta ? "beta" : "stable",
            AllowVersionDowngrade = false,
        });
}
