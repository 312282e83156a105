using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Tweaker.Core.Logging;

namespace Tweaker.Runtime.Updates;

/// <summary>
/// The auto-update state machine: what the About page renders and how the app restarts into a
/// new version. Update <i>checking</i> is deliberately not scanning (<see
/// cref="Tweaker.Runtime.Scanning.FullScan"/>): Home is scan-only, this owns its own
/// lifecycle and its own schedule.
/// </summary>
/// <remarks>
/// One background operation at a time, guarded by a semaphore acquired with a zero timeout and
/// released in the workflow's own finally; the About page reads <see cref="State"/> on every
/// render and re-renders on <see cref="Changed"/>, which may raise on any thread (the page
/// marshals back itself); and <see cref="Dispose"/> cancels everything still in flight for app
/// shutdown. Nothing here is app settings or UI state: the service and the backends are the only
/// owners of the machine.
/// </remarks>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// How long one check may take end to end, so a check does not hang when the network is gone.
    /// </summary>
    public static readonly TimeSpan DefaultCheckTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Free space a download needs, as a multiple of the package size: the download
    /// plus room to unpack beside it.</summary>
    private const long FreeSpaceFactor = 3;

    private readonly IUpdateBackend _backend;
    private readonly ILog _log;
    private readonly TimeProvider _time;
    private readonly TimeSpan _checkTimeout;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Lock _lock = new();
    private UpdateState _state;
    private UpdateOffer? _offer;

    /// <summary>Opens with the machine already in its correct resting state: the no-op backend
    /// starts in <see cref="UpdateStatus.NotInstalled"/>, and a backend with a finished staged
    /// download opens in <see cref="UpdateStatus.Ready"/> rather than waiting for an unasked
    /// check.</summary>
    public UpdateService(
        IUpdateBackend backend,
        ILog log,
        UpdateChannel channel = UpdateChannel.Stable,
        TimeProvider? time = null,
        TimeSpan? checkTimeout = null)
    {
        _backend = backend;
        _log = log;
        _time = time ?? TimeProvider.System;
        _checkTimeout = checkTimeout ?? DefaultCheckTimeout;
        Channel = channel;
        _state = !backend.IsInstalled
            ? new UpdateState(UpdateStatus.NotInstalled, backend.CurrentVersion)
            : backend.PendingVersion is { } pending
                ? new UpdateState(UpdateStatus.Ready, backend.CurrentVersion, LatestVersion: pending)
                : new UpdateState(UpdateStatus.Idle, backend.CurrentVersion);
    }

    /// <summary>The channel checks consult; the shell keeps this in step with the setting.</summary>
    public UpdateChannel Channel { get; set; }

    /// <summary>The current state, read by pages on every render.</summary>
    public UpdateState State { get { using var guard = _lock.EnterScope(); return _state; } }

    /// <summary>Raised on every state change, from whichever thread did the work.</summary>
    public event Action<UpdateState>? Changed;

    /// <summary>
    /// Asks the server again. Overlapping callers get the current state instead of a second
    /// check — and an update already <see cref="UpdateStatus.Ready"/> is never re-checked, since
    /// checking again could only unstage the download it is waiting on.
    /// </summary>
    public async Task<UpdateState> CheckAsync()
    {
        // The Ready guard comes before the gate, so a staged download is never unstaged by a fresh
        // check, even when nothing else holds the gate.
        if (!_backend.IsInstalled || State.Status is UpdateStatus.Ready)
        {
            return State;
        }
        // A zero timeout never queues a caller: an overlapping request returns whatever state is
        // current and leaves the running operation alone.
        if (!await _gate.WaitAsync(0))
        {
            return State;
        }
        try
        {
            Set(State with { Status = UpdateStatus.Checking, Message = null, Progress = 0 });

            UpdateOffer? offer;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token))
            {
                // The linked source fires on either shutdown or the check timeout; the filters
                // below tell the two apart by asking the shutdown token alone.
                timeout.CancelAfter(_checkTimeout);
                try
                {
                    // WaitAsync also bounds a backend that ignores the token, so the timeout holds
                    // even if CheckAsync never observes cancellation.
                    offer = await _backend.CheckAsync(Channel, timeout.Token).WaitAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
                {
                    // Only a timeout reaches this return; a shutdown cancellation passes through
                    // to the outer handler, which reports nothing.
                    return Set(Failure(UpdateStatus.Unreachable, "The update server did not answer in time."));
                }
            }

            var now = _time.GetUtcNow();
            using (_lock.EnterScope())
            {
                // The offer is stored even when null, so a later DownloadAsync after an up-to-date
                // check finds nothing to download.
                _offer = offer;
            }
            _log.Info(offer is null
                ? $"update check ({Channel}): {_backend.CurrentVersion} is up to date"
                : $"update check ({Channel}): {offer.Version} available (running {_backend.CurrentVersion})");
            return offer is null
                ? Set(new UpdateState(UpdateStatus.UpToDate, _backend.CurrentVersion, LastChecked: now))
                : Set(new UpdateState(UpdateStatus.Available, _backend.CurrentVersion,
                      LatestVersion: offer.Version, LastChecked: now));
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            return State;  // shutting down: nothing to report
        }
        catch (Exception ex) when (Classify(ex) is { } failure)
        {
            _log.Warn($"update check failed: {failure.Message}", ex);
            return Set(failure);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Downloads and verifies the known offer, staging it for the next install. A no-op without a
    /// known-newer version or while an install is already staged — and while another background
    /// operation holds the gate, since progress updates would otherwise stomp that operation's
    /// own state.
    /// </summary>
    public async Task<UpdateState> DownloadAsync()
    {
        UpdateOffer? offer;
        using (_lock.EnterScope())
        {
            offer = _offer;
        }
        if (offer is null || !_backend.IsInstalled || State.Status is UpdateStatus.Ready)
        {
            return State;
        }
        if (!await _gate.WaitAsync(0))
        {
            return State;
        }
        try
        {
            // Refusing up front beats a half-written package and a cryptic extraction failure:
            // an installed package needs the download plus room to unpack beside it.
            if (_backend.FreeDownloadSpace is { } free && offer.SizeBytes > 0
                && free < offer.SizeBytes * FreeSpaceFactor)
            {
                return Set(Failure(UpdateStatus.Failed,
                    $"Not enough free disk space for the update (needs about {(offer.SizeBytes * FreeSpaceFactor) >> 20} MB)."));
            }

            Set(new UpdateState(UpdateStatus.Downloading, _backend.CurrentVersion, offer.Version,
                LastChecked: State.LastChecked));
            // Starting at -1 means the first callback always gets through, including one that
            // reports 0.
            var lastReported = -1;
            await _backend.DownloadAsync(offer, percent =>
            {
                percent = Math.Clamp(percent, 0, 100);
                // Exchange both records the new value and returns the previous one, so concurrent
                // callbacks with the same percent cannot both raise Changed.
                if (percent == Interlocked.Exchange(ref lastReported, percent))
                {
                    return;  // only integer movements reach the page
                }
                using (_lock.EnterScope())
                {
                    // Late callbacks that arrive after the state has left Downloading, such as
                    // after a failure or Ready, must not write progress into that newer state.
                    if (_state.Status != UpdateStatus.Downloading)
                    {
                        return;
                    }
                    _state = _state with { Progress = percent };
                }
                Changed?.Invoke(State);  // outside the lock: the handler reads State itself
            }, _shutdown.Token);
            return Set(new UpdateState(UpdateStatus.Ready, _backend.CurrentVersion,
                offer.Version, Progress: 100, LastChecked: State.LastChecked));
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            return State;  // shutting down: nothing to report
        }
        catch (Exception ex) when (Classify(ex) is { } failure)
        {
            _log.Warn($"update download failed: {failure.Message}", ex);
            // The failure keeps the offered version, so the page can still name the update that
            // failed to download.
            return Set(failure with { LatestVersion = offer.Version });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Installs the staged update and restarts into it. <paramref name="beforeExit"/> runs
    /// before the hand-off to the updater. Returns only when nothing was staged; a hand-off that
    /// fails leaves the app running and is reported.
    /// </summary>
    public async Task<UpdateState> ApplyAsync(Func<Task> beforeExit)
    {
        if (State.Status is not UpdateStatus.Ready)
        {
            return State;
        }
        if (!await _gate.WaitAsync(0))
        {
            return State;
        }
        // This snapshot is taken before the state switches to Applying, so the catch can restore
        // Ready with the same version and check time.
        var ready = State;  // a failed hand-off keeps the staged update in force
        try
        {
            Set(ready with { Status = UpdateStatus.Applying });
            await beforeExit();
            UpdateOffer? offer;
            using (_lock.EnterScope())
            {
                offer = _offer;
            }
            // When the hand-off succeeds the process is expected to exit, so the return below is
            // reached mainly when nothing took over.
            _backend.ApplyAndRestart(offer);
            return State;
        }
        catch (Exception ex)
        {
            _log.Warn("applying the update failed", ex);
            return Set(ready with
            {
                Status = UpdateStatus.Ready,
                Message = $"The update could not be applied: {ex.Message}",
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    private UpdateState Failure(UpdateStatus status, string message) =>
        new(status, _backend.CurrentVersion, Message: message, LastChecked: State.LastChecked);

    /// <summary>
    /// Maps a backend failure to the page's vocabulary, keeping the raw detail for the log;
    /// null for anything that is not an update failure (a logic bug, say), which must surface
    /// loudly instead of wearing an "Update failed" banner.
    /// </summary>
    private UpdateState? Classify(Exception ex) => ex switch
    {
        // A release channel with nothing published.
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
            Failure(UpdateStatus.Unreachable, "The update server has no releases for this channel yet."),
        HttpRequestException or TimeoutException or SocketException or TaskCanceledException =>
            Failure(UpdateStatus.Unreachable, "Cannot reach the update server."),
        JsonException or InvalidDataException or FormatException =>
            Failure(UpdateStatus.Failed, "The update server sent invalid update information."),
        IOException io when IsDiskFull(io) =>
            Failure(UpdateStatus.Failed, "Not enough free disk space for the update."),
        IOException or UnauthorizedAccessException or InvalidOperationException
            or NotSupportedException or ArgumentException =>
            Failure(UpdateStatus.Failed, $"Update failed: {ex.Message}"),
        // Velopack's own exceptions.
        _ when ex.GetType().Namespace?.StartsWith("Velopack", StringComparison.Ordinal) == true =>
            Failure(UpdateStatus.Failed, $"Update failed: {ex.Message}"),
        _ => null,
    };

    private static bool IsDiskFull(IOException io)
    {
        // The low 16 bits of an HResult built from a Win32 error hold that Win32 code; 0x27 and
        // 0x70 are the two codes named below.
        var code = io.HResult & 0xFFFF;  // the Win32 code for OS I/O errors
        // ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL.
        return code is 0x27 or 0x70;
    }

    private UpdateState Set(UpdateState state)
    {
        using (_lock.EnterScope())
        {
            _state = state;
        }
        // Handlers get the state value that was just set, even if another thread has changed the
        // state again since then.
        Changed?.Invoke(state);  // outside the lock: the handler reads State itself
        return state;
    }

    /// <summary>Cancels every background operation still in flight, for app shutdown.</summary>
    public void Dispose() => _shutdown.Cancel();
}
