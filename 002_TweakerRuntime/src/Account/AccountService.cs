using Tweaker.Core.Logging;

namespace Tweaker.Runtime.Account;

// Owns the license lifecycle on top of the platform account: verifies an
// entitlement once signed in, re-verifies periodically and whenever the
// system resumes, applies the offline grace rules, and keeps a signed cache
// so the last known verdict survives restarts.
public sealed class AccountService : IDisposable
{
    private readonly IDeviceIdentityService _devices;
    private readonly LicenseStateStore _store;
    private readonly EntitlementTokenVerifier _verifier;
    private readonly ILog _log;
    private readonly TimeProvider _time;
    private readonly System.Threading.ITimer _timer;

    private readonly Lock _lock = new();
    // Network operations (verify, deactivate) never overlap; this is what
    // keeps a click on Deactivate from racing the background check.
    private readonly SemaphoreSlim _serverOps = new(1, 1);
    // At most one activation attempt at a time.
    private readonly SemaphoreSlim _activation = new(1, 1);
    private string? _user;
    /// <summary>
    /// Starts as Checking so nothing reads as unlocked before the first verdict or auth event
    /// arrives.
    /// </summary>
    private AccessStatus _access = new(AccessState.Checking);
    /// <summary>
    /// MinValue makes the first non-forced verify pass the spacing check.
    /// </summary>
    private DateTimeOffset _lastVerify = DateTimeOffset.MinValue;
    /// <summary>
    /// Bumped on every sign-out or account switch; a verify started under an older value can no
    /// longer publish.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Shared by concurrent callers of the same generation so one server round trip serves them
    /// all.
    /// </summary>
    private (Task<AccessStatus> Task, int Generation)? _inflight;
    private bool _disposed;

    public AccountService(
        AuthService auth,
        ILicenseService licenses,
        IDeviceIdentityService devices,
        LicenseStateStore store,
        EntitlementTokenVerifier verifier,
        ILog log,
        TimeProvider? time = null)
    {
        Auth = auth;
        Licenses = licenses;
        _devices = devices;
        _store = store;
        _verifier = verifier;
        _log = log;
        _time = time ?? TimeProvider.System;
        // One-shot timer, created disarmed; ScheduleNext arms it after each verify, and each tick
        // is a non-forced verify.
        _timer = _time.CreateTimer(_ => _ = VerifyAsync(force: false), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        Auth.StateChanged += OnAuthChanged;
    }

    public AuthService Auth { get; }
    public ILicenseService Licenses { get; }

    public AccessStatus Access { get { lock (_lock) return _access; } }

    // The only question the UI cares about for account-locked apps.
    public bool HasEntitlement
    {
        get
        {
            // Compared to _user so a verdict kept for an earlier account never unlocks the account
            // now signed in.
            var signedIn = Auth.State is { IsSignedIn: true, User: { } account } ? account.Id : null;
            lock (_lock) return signedIn != null && signedIn == _user && _access.IsUnlocked;
        }
    }

    public event Action? Changed;

    public Task StartAsync() => Auth.RestoreAsync();

    // The system came back from suspend - the stored token may already be
    // past its grace, so this is the moment to check again.
    public void NotifyResumed() => _ = VerifyAsync(force: false);

    public Task<AccessStatus> VerifyAsync(bool force = true)
    {
        lock (_lock)
        {
            if (_disposed) return Task.FromResult(_access);
            // A running check is joined only if it belongs to the current generation; after an
            // account change a new one starts.
            if (_inflight is { Task: var t, Generation: var g } && !t.IsCompleted && g == _generation)
                return t;
            // Background triggers (timer, resume) respect a deactivated device and a minimum
            // spacing; forced calls skip both.
            if (!force && (_access.State == AccessState.DeviceNotActivated
                || _time.GetUtcNow() - _lastVerify < AccountConfig.MinVerifySpacing))
                return Task.FromResult(_access);
            var task = VerifyCoreAsync(_generation, force);
            _inflight = (task, _generation);
            return task;
        }
    }

    private async Task<AccessStatus> VerifyCoreAsync(int generation, bool force)
    {
        // Continue off the caller thread before waiting for the server gate.
        await Task.Yield();
        await _serverOps.WaitAsync();
        try
        {
            if (Auth.State is not { IsSignedIn: true, User: { } account }) return Access;
            var user = account.Id;
            // Checked again under the server gate, because a deactivation may have finished while
            // this call was waiting.
            if (!force && Access.State == AccessState.DeviceNotActivated) return Access;

            DeviceIdentity device;
            try
            {
                device = await _devices.GetAsync();
            }
            catch (InvalidOperationException ex)
            {
                return Publish(generation, () => new AccessStatus(AccessState.ServerError, ex.Message));
            }

            var token = await Auth.GetAccessTokenAsync();
            // Without a token nothing is decided and the current verdict stands.
            if (token is null) return Access;
            var reply = await Licenses.VerifyAccessAsync(token, device);
            if (reply.Kind == AccessReplyKind.Unauthorized)
            {
                // Our token may have expired between the check above and the
                // request; one explicit refresh decides between "stale
                // session" and "signed in elsewhere".
                switch (await Auth.ForceRefreshAsync())
                {
                    case RefreshOutcome.Refreshed:
                        if (await Auth.GetAccessTokenAsync() is not { } fresh) return Access;
                        reply = await Licenses.VerifyAccessAsync(fresh, device);
                        break;
                    case RefreshOutcome.Offline:
                        // The sign-in server is unreachable, not the answer - fall through
                        // to the offline grace path, exactly as a network failure would.
                        reply = new AccessReply(AccessReplyKind.Unreachable, null,
                            "The sign-in server could not be reached.");
                        break;
                    default:
                        return Access;
                }
            }

            // Apply runs inside Publish's lock, so a sign-out cannot happen between deciding and
            // storing the status.
            return Publish(generation, () => Apply(user, device, reply));
        }
        // The license cache could not be read or written on this PC.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("license state could not be stored", ex);
            return Publish(generation, () => new AccessStatus(AccessState.ServerError,
                "The license state could not be stored on this PC."));
        }
        finally
        {
            // Stamped on every path, failures included, so a failing server is not retried faster
            // than the spacing allows.
            lock (_lock) _lastVerify = _time.GetUtcNow();
            _serverOps.Release();
            // Called after the gate is released; the timer callback may start another verify at
            // once.
            ScheduleNext();
        }
    }

    private AccessStatus Apply(string user, DeviceIdentity device, AccessReply reply)
    {
        var now = _time.GetUtcNow();
        switch (reply.Kind)
        {
            case AccessReplyKind.Allowed:
                // The offline token is checked against this user and device hash before it is
                // trusted or cached.
                var problem = _verifier.Verify(reply.OfflineToken!, user, device.Hash, out var claims);
                if (problem != TokenProblem.Ok)
                {
                    // A server answer that fails its own signature check is
                    // treated as no answer - never as a decision.
                    _log.Warn($"license server answer rejected: {problem}");
                    return new AccessStatus(AccessState.UntrustedResponse, "The license server's answer could not be verified.");
                }
                var grant = new AccessStatus(AccessState.EntitledPendingRelease, DeviceName: reply.DeviceName ?? device.Name,
                    OfflineUntil: claims.IssuedAt + AccountConfig.OfflineGrace,
                    ServerCheckedAt: now);
                // Records the token together with the server-confirmed time; offline checks later
                // use this time as a floor.
                _store.Save(new LicenseCache(user, reply.OfflineToken!, claims.IssuedAt, now));
                return grant;

            case AccessReplyKind.Denied:
                var state = reply.Status switch
                {
                    "refunded" => AccessState.Refunded,
                    "revoked" => AccessState.Revoked,
                    "expired" => AccessState.Expired,
                    _ => AccessState.NotEntitled,
                };
                // Definitive: whatever the cache said is no longer true.
                _store.Clear();
                return new AccessStatus(state, Message: reply.Message);

            case AccessReplyKind.DeviceLimit:
                _store.Clear();
                return new AccessStatus(AccessState.LicenseDeviceConflict, Message: reply.Message);

            case AccessReplyKind.Unreachable:
                // A server that answered but could not decide gives ServerError instead of
                // Unreachable if the cache cannot help.
                return EvaluateOffline(user, device, now, reply.Message, reply.ServerAnswered);

            case AccessReplyKind.Unauthorized:
                return new AccessStatus(AccessState.SessionInvalid, Message: reply.Message);

            default:
                return new AccessStatus(AccessState.UntrustedResponse, Message: reply.Message);
        }
    }

    private AccessStatus EvaluateOffline(string user, DeviceIdentity device, DateTimeOffset now,
        string? reason, bool serverAnswered)
    {
        var unverified = new AccessStatus(
            serverAnswered ? AccessState.ServiceBlocked : AccessState.Offline,
            Message: reason);

        if (_store.Load() is not { } cache) return unverified;
        // A cache for another account is removed so it can never be used for this one.
        if (cache.UserId != user) { _store.Clear(); return unverified; }

        var problem = _verifier.Verify(cache.Token, user, device.Hash, out var claims);
        if (problem != TokenProblem.Ok)
        {
            _log.Warn($"stored offline entitlement rejected: {problem}");
            _store.Clear();
            return unverified;
        }

        // The latest trusted time is whichever is later: the last server check or the token's
        // issue time.
        var trusted = Max(cache.TrustedServerTime, claims.IssuedAt);
        // A clock set back further than the tolerance blocks offline use but keeps the cache, so
        // an online check can still restore access.
        if (now + AccountConfig.ClockTolerance < trusted
            || now + AccountConfig.ClockTolerance < cache.LatestLocalTime)
        {
            _log.Warn("system clock is earlier than the last trusted time; offline access needs an online check");
            return new AccessStatus(AccessState.ClockInvalid, Message: reason);
        }

        // Lifetime is judged at the latest time ever seen; moving the clock back cannot extend the
        // grace.
        var effective = Max(Max(now, trusted), cache.LatestLocalTime);
        if (EntitlementTokenVerifier.CheckLifetime(claims, effective) != TokenProblem.Ok)
        {
            _store.Clear();
            return unverified;
        }

        // Saving the high-water mark makes it survive restarts.
        _store.Save(cache with { LatestLocalTime = effective });
        return new AccessStatus(AccessState.TemporarilyOffline, Message: reason, DeviceName: device.Name,
            OfflineUntil: claims.ExpiresAt, ServerCheckedAt: cache.TrustedServerTime);
    }

    private AccessStatus Publish(int generation, Func<AccessStatus> decide)
    {
        AccessStatus status;
        lock (_lock)
        {
            // Sign-out (or an account change) happened while this was in
            // flight; its result must not resurrect what was just cleared.
            if (generation != _generation) return _access;
            status = decide();
            var changed = _access != status;
            _access = status;
            // Equal records raise no event, so repeated identical verdicts stay quiet.
            if (!changed) return status;
        }
        _log.Info($"license access: {status.State}");
        // Raised outside the lock so handlers can read Access without deadlocking.
        Changed?.Invoke();
        return status;
    }

    private void ScheduleNext()
    {
        AccessStatus access;
        lock (_lock)
        {
            if (_disposed) return;
            access = _access;
        }
        // Nothing to poll for when signed out or deactivated; the timer is disarmed.
        if (!Auth.State.IsSignedIn || access.State is AccessState.SignedOut or AccessState.DeviceNotActivated)
        {
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            return;
        }
        // A verdict that changes on a known date (grace ending) gets checked
        // when that date arrives; otherwise wait out a steady interval.
        var inBackground = access.State is AccessState.EntitledPendingRelease or AccessState.TemporarilyOffline
            or AccessState.NotEntitled or AccessState.Expired or AccessState.Revoked
            or AccessState.LicenseDeviceConflict;
        // Settled verdicts use the long interval; transient states such as errors or Checking
        // retry sooner.
        var due = inBackground ? AccountConfig.VerifyInterval : AccountConfig.RetryInterval;
        if (access is { State: AccessState.TemporarilyOffline, OfflineUntil: { } until })
        {
            // Fires one second after the grace ends; for example 30 minutes left gives 30:01, and
            // a past end is clamped to 1 second.
            var lapse = until - _time.GetUtcNow() + TimeSpan.FromSeconds(1);
            if (lapse < due) due = lapse < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : lapse;
        }
        _timer.Change(due, Timeout.InfiniteTimeSpan);
    }

    public async Task<ActivationResult> ActivateAsync(string key)
    {
        string? fresh = null;
        // A second concurrent activation gets Busy at once instead of queueing.
        if (!await _activation.WaitAsync(0)) return new ActivationResult(ActivationOutcome.Busy);
        try
        {
            if (Auth.State is not { IsSignedIn: true, User: not null })
                return new ActivationResult(ActivationOutcome.VerificationRejected);
            var token = await Auth.GetAccessTokenAsync();
            if (token is null) return new ActivationResult(ActivationOutcome.VerificationRejected);

            var redeemed = await Licenses.RedeemAsync(token, key);
            // One refresh and retry when the session looks stale; a second SignInRequired is
            // returned as is.
            if (redeemed.Outcome == RedeemOutcome.SignInRequired
                && await Auth.ForceRefreshAsync() == RefreshOutcome.Refreshed
                && await Auth.GetAccessTokenAsync() is { } recovered)
            {
                fresh = recovered;
                redeemed = await Licenses.RedeemAsync(fresh, key);
            }
            switch (redeemed.Outcome)
            {
                case RedeemOutcome.InvalidKey:
                    return new ActivationResult(ActivationOutcome.InvalidCode, redeemed.Message);
                case RedeemOutcome.AlreadyLinked:
                    return new ActivationResult(ActivationOutcome.OwnedByAnotherAccount, redeemed.Message);
                case RedeemOutcome.Refused:
                    return new ActivationResult(ActivationOutcome.NotLinked, redeemed.Message);
                case RedeemOutcome.SignInRequired:
                    return new ActivationResult(ActivationOutcome.VerificationRejected, redeemed.Message);
                case RedeemOutcome.NetworkError or RedeemOutcome.Unavailable:
                    return new ActivationResult(ActivationOutcome.NetworkError, redeemed.Message);
            }

            // The server has accepted the key; ordinary verification decides right
            // now whether that is enough or the player must free a device first.
            Task<AccessStatus>? inflight;
            lock (_lock) inflight = _inflight?.Task;
            // Waits for a check already running, since VerifyAsync would return that task, which
            // may have started before the key was redeemed.
            if (inflight != null) await inflight;
            // Forced, so the spacing limit and a deactivated state do not hide the new licence.
            var status = await VerifyAsync();
            return status.State switch
            {
                AccessState.EntitledPendingRelease => new ActivationResult(ActivationOutcome.Activated),
                AccessState.LicenseDeviceConflict => new ActivationResult(ActivationOutcome.DeviceActivationLimitReached, status.Message),
                _ => new ActivationResult(ActivationOutcome.NetworkError,
                    status.Message ?? "The key was accepted, but access could not be confirmed yet. Try again in a moment."),
            };
        }
        finally
        {
            _activation.Release();
        }
    }

    public async Task<DeactivateResult> DeactivateDeviceAsync()
    {
        string? fresh = null;
        DeviceIdentity device;
        int generation;
        // Captured before the gate, so a sign-out while waiting stops the Deactivated result from
        // being published.
        lock (_lock) generation = _generation;
        if (Auth.State is not { IsSignedIn: true, User: not null })
            return new DeactivateResult(DeactivateOutcome.Unauthorized);

        await _serverOps.WaitAsync();
        try
        {
            try
            {
                device = await _devices.GetAsync();
            }
            catch (InvalidOperationException ex)
            {
                return new DeactivateResult(DeactivateOutcome.Failed, ex.Message);
            }
            var token = await Auth.GetAccessTokenAsync();
            if (token is null) return new DeactivateResult(DeactivateOutcome.Unauthorized);

            var result = await Licenses.DeactivateDeviceAsync(token, device);
            if (result.Outcome == DeactivateOutcome.Unauthorized
                && await Auth.ForceRefreshAsync() == RefreshOutcome.Refreshed
                && await Auth.GetAccessTokenAsync() is { } recovered)
            {
                fresh = recovered;
                result = await Licenses.DeactivateDeviceAsync(fresh, device);
            }
            // NoDevice also counts as freed: either way this device holds no seat.
            if (result.Outcome is DeactivateOutcome.Deactivated or DeactivateOutcome.NoDevice)
                Publish(generation, () =>
                {
                    _store.Clear();
                    return new AccessStatus(AccessState.DeviceNotActivated, DeviceName: device.Name);
                });
            return result;
        }
        finally
        {
            _serverOps.Release();
            ScheduleNext();
        }
    }

    public async Task SignOutAsync()
    {
        lock (_lock)
        {
            // Invalidates verifies in flight before local state is cleared and the platform
            // sign-out is awaited.
            _generation++;
            _user = null;
            _access = new AccessStatus(AccessState.SignedOut);
            _store.Clear();
        }
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        Changed?.Invoke();
        await Auth.SignOutAsync();
    }

    private void OnAuthChanged(AuthState state)
    {
        var verify = false;
        lock (_lock)
        {
            var signedInUser = state.User?.Id;
            // Signed out (explicitly or by a session that could not recover):
            // nothing of the previous account's access is shown any more.
            // SignedOut is decided purely by auth status, so a failed transition
            // can never leave a signed-out account looking unlocked.
            if (state.Status == AuthStatus.SignedOut)
            {
                // Generation and cache are reset only on a real transition, so repeated sign-out
                // events do not restart anything.
                if (_user != null || _access.State != AccessState.SignedOut)
                {
                    _generation++;
                    _store.Clear();
                }
                _user = null;
                // The plain "Signed out" message is dropped; other messages, such as a failure
                // reason, are kept for display.
                _access = new AccessStatus(AccessState.SignedOut,
                    Message: state.Message == "Signed out" ? null : state.Message);
            }
            else if (signedInUser is not null && signedInUser != _user)
            {
                // Signed in as someone new: the previous account's cached
                // entitlement must not leak into the new one's screen.
                _generation++;
                _user = signedInUser;
                _access = new AccessStatus(AccessState.Checking);
                // Only a cache for another account is removed; one for the new user stays for the
                // offline path.
                if (_store.Load() is { } leftover && leftover.UserId != signedInUser)
                    _store.Clear();
                verify = state.IsSignedIn;
            }
            else if (signedInUser is null)
            {
                // No identity resolved yet. _user is left as is, so the next
                // resolved identity is recognised as a change rather than a
                // rebind that carries the old account's access across.
                _access = new AccessStatus(AccessState.Checking);
            }
            else if (state.IsSignedIn && (_access.State == AccessState.Checking ||
                     !state.Offline && _access.State is AccessState.TemporarilyOffline or AccessState.Offline
                         or AccessState.ServiceBlocked or AccessState.UntrustedResponse
                         or AccessState.ServerError or AccessState.ClockInvalid))
            {
                // Same account came back: re-check in the background while
                // access is still undecided, or once back online with a
                // verdict the server has not confirmed.
                verify = true;
            }
        }
        Changed?.Invoke();
        // Runs outside the lock because VerifyAsync takes the same lock.
        if (verify) _ = VerifyAsync();
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    public void Dispose()
    {
        // Blocks new verifies and ScheduleNext from arming a timer that is being disposed.
        lock (_lock) _disposed = true;
        Auth.StateChanged -= OnAuthChanged;
        _timer.Dispose();
        Auth.Dispose();
        _verifier.Dispose();
    }
}
