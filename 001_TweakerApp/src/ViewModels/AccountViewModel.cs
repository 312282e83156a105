/*
 * Exposes an AccountService's sign-in and license state to the window as bindable properties,
 * labels and commands for the account chip, the Account dialog, a startup gate and a license-key
 * dialog. Every displayed value is computed on read from the service's auth and access state, so
 * nothing here caches that state. Refresh raises change notifications for a fixed list of property
 * names and requeries all commands. It runs when the service raises Changed (marshalled to the
 * dispatcher), on a one-minute timer tick while access is temporarily offline, and around startup
 * and deactivation. The gate keeps reporting IsChecking until StartAsync has finished, whether it
 * succeeded or threw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.App.Updates;
using Tweaker.Runtime.Account;

namespace Tweaker.App.ViewModels;

/// <summary>
/// Sign-in state plus license state for the window chrome and the Account dialog.
/// Wraps only UI concerns; the runtime services own the data.
/// </summary>
public sealed class AccountViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of all auth and access state, read on every property get and disposed together with
    /// this view model.
    /// </summary>
    private readonly AccountService _account;
    private readonly DispatcherTimer _clock;

    private bool _isOpen;
    private bool _licenseDialogOpen;
    private string _licenseKey = "";
    private bool _activating;
    private bool _deactivating;
    /// <summary>
    /// Set only in StartAsync's finally block; until then IsChecking stays true, so the gate never
    /// shows a denial before startup verification has run.
    /// </summary>
    private bool _started;
    private string? _dialogMessage;
    private StatusKind _dialogKind;
    private ImageSource? _avatar;
    /// <summary>
    /// Last URL passed to UpdateAvatar, including null or rejected ones, so repeated refreshes with
    /// the same URL skip reloading; the download-failure handler also checks it to ignore stale
    /// images.
    /// </summary>
    private string? _avatarUrl;

    /// <summary>
    /// Commands are created on first read via ??= and cached, so bindings and CanExecute requeries
    /// always see the same instance.
    /// </summary>
    private ICommand? _toggleCommand;
    private ICommand? _discordCommand;
    private ICommand? _googleCommand;
    private ICommand? _cancelSignInCommand;
    private ICommand? _signOutCommand;
    private ICommand? _retryCommand;
    private ICommand? _deactivateCommand;
    private ICommand? _gatePrimaryCommand;
    private ICommand? _buyCommand;
    private ICommand? _openLicenseCommand;
    private ICommand? _closeLicenseCommand;
    private ICommand? _activateCommand;

    public AccountViewModel(AccountService account)
    {
        _account = account;
        // Refresh raises property notifications and requeries commands, so Changed is queued onto
        // the application dispatcher with BeginInvoke; when Application.Current is null the
        // notification is skipped.
        _account.Changed += () => Application.Current?.Dispatcher.BeginInvoke(Refresh);

        // Re-evaluates the offline window and release gates while the app is open:
        // an entitled window moves through grace into locked with no other event.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _clock.Tick += (_, _) =>
        {
            // Only this state shows a label that depends on the current time (the hours remaining
            // in AccessLabel), so ticks in other states do nothing.
            if (Access.State == AccessState.TemporarilyOffline)
            {
                Refresh();
            }
        };
        _clock.Start();

        // Initial refresh so bindings start from the service's state as of construction.
        Refresh();
    }

    /// <summary>
    /// Runs the startup session restore and license verification.
    /// </summary>
    public async Task StartAsync()
    {
        try
        {
            // If the service's start throws, the exception reaches the caller, but the finally
            // block still marks startup as done and refreshes.
            await _account.StartAsync();
        }
        finally
        {
            _started = true;
            Refresh();
        }
    }

    /// <summary>
    /// The app is visible and focused again: re-check the session and license now
    /// rather than waiting for the next background refresh attempt.
    /// </summary>
    public void NotifyResumed() => _account.NotifyResumed();

    public bool IsOpen
    {
        get => _isOpen;
        set => Set(ref _isOpen, value);
    }

    private AuthState Auth => _account.Auth.State;
    /// <summary>
    /// RenderAccess and RenderUser return null, so Access and User fall through to the service's
    /// values.
    /// </summary>
    private AccessStatus Access => RenderAccess ?? _account.Access;
    private AccountUser? User => RenderUser ?? Auth.User;

    public bool IsSignedIn => RenderUser != null || Auth.IsSignedIn;

    private static AccountUser? RenderUser => null;

    private static AccessStatus? RenderAccess => null;

    public bool IsBusy => Auth.IsBusy;
    public bool ShowSignIn => !IsSignedIn && !IsBusy;
    public bool CanCancelSignIn => Auth.Status == AuthStatus.WaitingForBrowser;

    /// <summary>Account chip label: "Account" by default, the display name once signed in.</summary>
    public string ButtonText => IsSignedIn ? DisplayName : "Account";

    /// <summary>
    /// Falls back from display name to email to a fixed label, so it is never null; a user with
    /// only an email shows the email here.
    /// </summary>
    public string DisplayName => User?.DisplayName ?? User?.Email ?? "Signed in";
    /// <summary>
    /// Non-null only when a display name exists; otherwise DisplayName is already showing the email
    /// and a second line would repeat it.
    /// </summary>
    public string? Email => User?.DisplayName != null ? User?.Email : null;
    /// <summary>
    /// Takes the first letter or digit of DisplayName, upper-cased invariantly; FirstOrDefault
    /// returns '\0' when there is none, which maps to '?'. For example "  bob" gives "B" and "!!!"
    /// gives "?".
    /// </summary>
    public string Initial => (DisplayName.FirstOrDefault(char.IsLetterOrDigit) is var c && c != '\0' ? c : '?').ToString().ToUpperInvariant();

    /// <summary>Provider avatar, loaded straight from the provider CDN. Null when the
    /// user has no picture — the Initial tile shows instead.</summary>
    public ImageSource? Avatar
    {
        get => _avatar;
        private set => Set(ref _avatar, value);
    }

    /// <summary>
    /// Known provider ids get capitalized names, any other non-null id is shown unchanged, and no
    /// user shows a dash.
    /// </summary>
    public string Provider => User?.Provider switch
    {
        "google" => "Google",
        "discord" => "Discord",
        { } other => other,
        null => "–"
    };

    public string ProviderText => string.Format(CultureInfo.CurrentCulture, "Signed in with {0}", Provider);

    /// <summary>Fixed, localizable status labels: the auth service's own strings stay
    /// English-stable for logs, then map here so the UI can be translated.</summary>
    public string StatusText => Auth.Status switch
    {
        AuthStatus.WaitingForBrowser => "Waiting for browser…",
        AuthStatus.Exchanging => "Signing in…",
        AuthStatus.Restoring => "Restoring session…",
        AuthStatus.SignedIn => "Signed in",
        _ => "Not signed in",
    };

    /// <summary>
    /// Priority order matters: offline wins over busy, and busy over signed in, so an offline
    /// signed-in user shows Warning rather than Positive.
    /// </summary>
    public StatusKind StatusKind => Auth.Offline ? StatusKind.Warning
        : IsBusy ? StatusKind.Signal
        : IsSignedIn ? StatusKind.Positive
        : StatusKind.Off;

    /// <summary>Only genuine error details are worth showing under the English status label.</summary>
    public string? Message
    {
        get
        {
            // Routine success messages from the service are hidden; any other message, including
            // null, is returned unchanged.
            var m = Auth.Message;
            return m is "Signed in" or "Signed out" ? null : Auth.Message;
        }
    }

    /// <summary>
    /// The chip shows the short "Active" for this state, while AccessLabel gives "License active"
    /// for it on the gate.
    /// </summary>
    public string LicenseText => Access.State == AccessState.EntitledPendingRelease
        ? "Active"
        : AccessLabel(Access);
    public StatusKind LicenseKind => AccessColor(Access.State);

    /// <summary>Why the license is not unlocked, phrased as guidance (not the raw access sentence).</summary>
    public string? LicenseNote => this is { IsSignedIn: true, Access.IsUnlocked: false }
        ? Access.Message
        : IsSignedIn ? null : "Sign in to activate a license.";

    /// <summary>
    /// The device row also appears in the two states about this PC's activation, so a conflict can
    /// be explained even while locked.
    /// </summary>
    public bool ShowDevice => IsSignedIn && (Access.IsUnlocked
        || Access.State is AccessState.DeviceNotActivated or AccessState.LicenseDeviceConflict);

    public string? DeviceText => Access.State == AccessState.LicenseDeviceConflict
        ? "Activated on another PC"
        : Access.DeviceName;

    public bool ShowDeviceCount => Access.IsUnlocked;

    public bool ShowOfflineAccess => Access.IsUnlocked;

    /// <summary>
    /// Null unless the state is EntitledPendingRelease (fixed 48-hour wording) or
    /// TemporarilyOffline with a known end time, which is converted to local time for display;
    /// OfflineAccessShort below follows the same rule.
    /// </summary>
    public string? OfflineAccessText => Access is
        { State: AccessState.EntitledPendingRelease }
    ? "Available for up to 48 hours after the last successful verification"
    : Access is { State: AccessState.TemporarilyOffline, OfflineUntil: { } until }
        ? string.Format(CultureInfo.CurrentCulture,
            "Ends {0:MMM d, HH:mm}. Connect to the internet to continue after that.",
            until.ToLocalTime())
        : null;
    public string? OfflineAccessShort => Access is
        { State: AccessState.EntitledPendingRelease }
    ? "Up to 48 hours"
    : Access is { State: AccessState.TemporarilyOffline, OfflineUntil: { } until }
        ? string.Format(CultureInfo.CurrentCulture, "Until {0:MMM d, HH:mm}", until.ToLocalTime())
        : null;

    /// <summary>
    /// _deactivating keeps the command disabled while a deactivation call runs; DeactivateAsync
    /// sets and clears it with a Refresh each time so CanExecute is requeried.
    /// </summary>
    public bool CanDeactivate => IsSignedIn && Access.State == AccessState.EntitledPendingRelease && !_deactivating;

    /// <summary>
    /// Retry is offered only for states a fresh verification could change, not for states that need
    /// a new key or a new sign-in.
    /// </summary>
    public bool CanRetry => IsSignedIn && Access.State is AccessState.TemporarilyOffline
        or AccessState.LicenseDeviceConflict or AccessState.Offline or AccessState.ServiceBlocked
        or AccessState.ClockInvalid or AccessState.UntrustedResponse or AccessState.ServerError;

    public bool ShowEnterKey => IsSignedIn && !Access.IsUnlocked;

    /// <summary>True while verification has not finished: nothing is shown as a definitive
    /// denial except behind this gate.</summary>
    public bool IsChecking => !_started
        || Auth.Status is AuthStatus.Restoring or AuthStatus.Exchanging
        || (IsSignedIn && Access.State == AccessState.Checking);

    /// <summary>The authentication half of the startup gate: no account yet.</summary>
    public bool ShowGateSignIn => !IsSignedIn && !IsChecking;

    /// <summary>The license half of the gate: signed in, settled, but not unlocked.</summary>
    public bool ShowGateLicense => IsSignedIn && !IsChecking && !IsUnlocked;

    /// <summary>
    /// During session restore or sign-in exchange the gate shows the auth status; otherwise it
    /// assumes the license check is what is running.
    /// </summary>
    public string GateStatusText => Auth.Status is AuthStatus.Restoring or AuthStatus.Exchanging
        ? StatusText
        : "Checking license…";

    /// <summary>
    /// Checks run in order: checking wins, then signed out, then NotEntitled gets its own title,
    /// and every other state falls back to AccessLabel.
    /// </summary>
    public string GateTitle => IsChecking ? "Checking your license"
        : !IsSignedIn ? "Sign in to use MITAREL Tweaker"
        : Access.State == AccessState.NotEntitled ? "Activate your license"
        : AccessLabel(Access);

    /// <summary>
    /// Null while checking and for states without gate wording, such as the entitled ones, so the
    /// view can hide the body; ServerError shows the service's message as is.
    /// </summary>
    public string? GateBody => IsChecking ? null
        : !IsSignedIn ? "MITAREL Tweaker needs an account with an active license. Sign in with the account you bought it with."
        : Access.State switch
        {
            AccessState.NotEntitled => "This account has no active license yet. Enter the license key from your purchase to unlock MITAREL Tweaker.",
            AccessState.Refunded or AccessState.Revoked or AccessState.Expired
                => "This license is no longer active, so MITAREL Tweaker is locked. If you have another license key, enter it here.",
            AccessState.LicenseDeviceConflict
                => "A license works on one PC at a time. Open MITAREL Tweaker on the other PC and choose Account › Deactivate this device, then retry here. If you no longer have that PC, contact support to reset it.",
            AccessState.DeviceNotActivated
                => "The license is free for another PC. To use MITAREL Tweaker here again, activate this PC.",
            AccessState.Offline => "MITAREL Tweaker could not reach the license server, and this PC has no valid offline access. Connect to the internet, then retry.",
            AccessState.ServiceBlocked
                => "Your internet connection works, but the license server cannot check licenses right now, so MITAREL Tweaker stays locked. Try again in a few minutes.",
            AccessState.ClockInvalid
                => "The system clock is earlier than the last license check, so offline access is paused. Correct the clock or connect to the internet, then retry.",
            AccessState.SessionInvalid => "The license server did not accept your session. Sign out and sign in again.",
            AccessState.UntrustedResponse
                => "The license server sent an answer MITAREL Tweaker could not verify, so MITAREL Tweaker stays locked. Try again in a few minutes.",
            AccessState.ServerError => Access.Message,
            _ => null
        };

    /// <summary>
    /// States where only a new or different license key helps, not a retry.
    /// </summary>
    private bool NeedsLicense => Access.State is AccessState.NotEntitled
        or AccessState.Refunded or AccessState.Revoked or AccessState.Expired;

    /// <summary>Primary action on the license gate: purchase page, a retry, or activating this PC.</summary>
    public string? GatePrimaryText => NeedsLicense ? "Buy / Get MITAREL Tweaker"
        : Access.State is AccessState.LicenseDeviceConflict or AccessState.Offline
            or AccessState.ServiceBlocked or AccessState.ClockInvalid or AccessState.UntrustedResponse
            or AccessState.ServerError
        ? "Retry"
        : Access.State == AccessState.DeviceNotActivated ? "Activate on this PC"
        : null;

    public bool ShowGatePrimary => ShowGateLicense && GatePrimaryText != null;
    /// <summary>
    /// The enter-key field appears on the gate only for states that need a license.
    /// </summary>
    public bool ShowGateEnterKey => ShowGateLicense && NeedsLicense;

    public ICommand ToggleCommand => _toggleCommand ??= new RelayCommand(() => IsOpen = !IsOpen);
    /// <summary>
    /// CanExecute follows ShowSignIn, so both provider buttons disable while signed in or while a
    /// sign-in is in progress.
    /// </summary>
    public ICommand DiscordCommand => _discordCommand ??= new RelayCommand(
        () => _account.Auth.SignInAsync(OAuthProvider.Discord), () => ShowSignIn);
    public ICommand GoogleCommand => _googleCommand ??= new RelayCommand(
        () => _account.Auth.SignInAsync(OAuthProvider.Google), () => ShowSignIn);
    public ICommand CancelSignInCommand => _cancelSignInCommand ??= new RelayCommand(_account.Auth.CancelSignIn, () => CanCancelSignIn);
    /// <summary>
    /// Closes the popup and the license dialog, clearing any typed key, before the service signs
    /// out, so no dialog stays open over a signed-out state.
    /// </summary>
    public ICommand SignOutCommand => _signOutCommand ??= new AsyncCommand(async () =>
    {
        IsOpen = false;
        CloseLicenseDialog();
        await _account.SignOutAsync();
    }, () => IsSignedIn);

    /// <summary>
    /// force: true asks the service to verify now; disabled while IsChecking so a retry cannot
    /// start during startup verification.
    /// </summary>
    public ICommand RetryCommand => _retryCommand ??= new AsyncCommand(() => _account.VerifyAsync(force: true),
        () => IsSignedIn && !IsChecking);
    public ICommand DeactivateCommand => _deactivateCommand ??= new AsyncCommand(DeactivateAsync, () => CanDeactivate);

    private async Task DeactivateAsync()
    {
        // Closes the popup, then asks for confirmation; declining returns before any state
        // changes.
        IsOpen = false;
        if (!await Shell.ConfirmAsync(
                "Deactivate this PC?",
                "MITAREL Tweaker locks on this PC, and the license can then be activated on another PC. You can activate this PC again later, as long as no other PC has taken its place.",
                "Deactivate", danger: true))
        {
            return;
        }

        // Set and refreshed before the await so the button disables during the call; the finally
        // block clears it even if the service throws.
        _deactivating = true;
        Refresh();
        try
        {
            var result = await _account.DeactivateDeviceAsync();
            // NoDevice counts as success, so no error dialog is shown. A null message from
            // the service falls back to "Network error".
            if (result.Outcome is not (DeactivateOutcome.Deactivated or DeactivateOutcome.NoDevice))
            {
                await Shell.InfoAsync(
                    "This PC could not be deactivated",
                    result.Message ?? "Network error");
            }
        }
        finally
        {
            _deactivating = false;
            Refresh();
        }
    }

    // License gating, consumed by the page region behind the Account dialog. Public policy
    // — offline-window expiry, the clock-tamper anchor — is all computed in the runtime.
    public bool IsUnlocked => _account.HasEntitlement;

    public string ProductVersion => AppVersion.Current;

    // ── License activation dialog ───────────────────────────────────────────

    public bool IsLicenseDialogOpen
    {
        get => _licenseDialogOpen;
        private set => Set(ref _licenseDialogOpen, value);
    }

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            // Set returns true only when the value changed; the requery then re-evaluates
            // ActivateCommand, whose CanExecute depends on the trimmed key.
            if (Set(ref _licenseKey, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>True while an activation is in flight; every exit path resets it.</summary>
    public bool IsActivating
    {
        get => _activating;
        private set
        {
            // Requery re-evaluates both ActivateCommand and CloseLicenseCommand, which are
            // disabled while this is true.
            if (Set(ref _activating, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string? DialogMessage
    {
        get => _dialogMessage;
        private set => Set(ref _dialogMessage, value);
    }

    public StatusKind DialogKind
    {
        get => _dialogKind;
        private set => Set(ref _dialogKind, value);
    }

    /// <summary>
    /// Opens with an empty key; a signed-out user still gets the dialog, but with a warning
    /// message, and Activate stays disabled because it requires IsSignedIn.
    /// </summary>
    public ICommand OpenLicenseCommand => _openLicenseCommand ??= new RelayCommand(() =>
    {
        IsOpen = false;
        LicenseKey = "";
        DialogMessage = IsSignedIn ? null : "Sign in to activate a license.";
        DialogKind = IsSignedIn ? StatusKind.Off : StatusKind.Warning;
        IsLicenseDialogOpen = true;
    });
    /// <summary>
    /// Closing is blocked while an activation runs, so the result message always lands in an open
    /// dialog.
    /// </summary>
    public ICommand CloseLicenseCommand => _closeLicenseCommand ??= new RelayCommand(CloseLicenseDialog, () => !IsActivating);
    public ICommand BuyCommand => _buyCommand ??= new RelayCommand(OpenProductPage);
    /// <summary>
    /// Runs the action GatePrimaryText names: the product page for NeedsLicense states, otherwise a
    /// forced verification, which also serves "Activate on this PC" for DeviceNotActivated.
    /// </summary>
    public ICommand GatePrimaryCommand => _gatePrimaryCommand ??= new AsyncCommand(async () =>
    {
        if (NeedsLicense)
        {
            OpenProductPage();
        }
        else
        {
            await _account.VerifyAsync(force: true);
        }
    }, () => IsSignedIn && !IsChecking);

    /// <summary>
    /// A key of only spaces, such as "   ", trims to length 0 and keeps the command disabled.
    /// </summary>
    public ICommand ActivateCommand => _activateCommand ??= new AsyncCommand(ActivateAsync,
        () => IsSignedIn && !IsActivating && LicenseKey.Trim().Length > 0);

    private void CloseLicenseDialog()
    {
        IsLicenseDialogOpen = false;
        LicenseKey = "";
    }

    private async Task ActivateAsync()
    {
        // Shows an in-progress message and disables Activate and Close until the finally block
        // clears IsActivating, even if the service throws.
        IsActivating = true;
        DialogKind = StatusKind.Signal;
        DialogMessage = "Checking license…";
        try
        {
            var result = await _account.ActivateAsync(LicenseKey);
            (StatusKind kind, string message) = result.Outcome switch
            {
                ActivationOutcome.Activated => (StatusKind.Positive, "License activated"),
                ActivationOutcome.InvalidCode => (StatusKind.Fault, ProviderMessage("Invalid license key", result)),
                ActivationOutcome.OwnedByAnotherAccount => (StatusKind.Fault, ProviderMessage("License already linked to another account", result)),
                ActivationOutcome.NotLinked => (StatusKind.Fault, ProviderMessage("License key not accepted", result)),
                ActivationOutcome.DeviceActivationLimitReached => (StatusKind.Warning, ProviderMessage("License activated on another device", result)),
                ActivationOutcome.VerificationRejected => (StatusKind.Warning, "Sign out and sign in again, then try once more."),
                ActivationOutcome.Busy => (StatusKind.Warning, "An activation is already running."),
                _ => (StatusKind.Warning, ProviderMessage("Network error", result))
            };
            DialogKind = kind;
            DialogMessage = message;

            // Never echo key material back; an activated (or already-linked) key has served its purpose.
            if (result.Outcome is ActivationOutcome.Activated or ActivationOutcome.DeviceActivationLimitReached)
            {
                LicenseKey = "";
            }

            if (result.Outcome == ActivationOutcome.Activated)
            {
                // Let "License activated" register before the window moves on.
                await Task.Delay(900);
                // Re-checked after the delay: the user may have closed the dialog, or entitlement
                // may not show as unlocked yet, in which case the dialog stays open with its
                // success message.
                if (IsLicenseDialogOpen && IsUnlocked)
                {
                    CloseLicenseDialog();
                }
            }
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Full state label used by LicenseText and GateTitle; any state not listed reads as not signed
    /// in.
    /// </summary>
    private static string AccessLabel(AccessStatus access) => access.State switch
    {
        AccessState.EntitledPendingRelease => "License active",
        AccessState.TemporarilyOffline when access.OfflineUntil is { } until
            => OfflineLabel(until - DateTimeOffset.UtcNow),
        AccessState.TemporarilyOffline => "Internet connection required",
        AccessState.Checking => "Checking license…",
        AccessState.NotEntitled => "No license",
        AccessState.Refunded => "License refunded",
        AccessState.Revoked => "License revoked",
        AccessState.Expired => "License expired",
        AccessState.LicenseDeviceConflict => "License activated on another device",
        AccessState.DeviceNotActivated => "This PC is deactivated",
        AccessState.Offline or AccessState.ClockInvalid => "Internet connection required",
        AccessState.ServiceBlocked => "License server unavailable",
        AccessState.SessionInvalid => "Session expired — sign in again",
        AccessState.UntrustedResponse => "License server problem",
        AccessState.ServerError => "License check failed on this PC",
        _ => "Not signed in",
    };

    /// <summary>
    /// Whole hours are truncated: 47.9 hours left shows "47 hours", 0.5 hours shows the
    /// less-than-an-hour text, and a negative span after the end time lands there too.
    /// </summary>
    private static string OfflineLabel(TimeSpan left) => left.TotalHours >= 1
        ? string.Format(CultureInfo.CurrentCulture, "Offline mode — {0} hours remaining", (int)left.TotalHours)
        : "Offline mode — less than an hour remaining";

    /// <summary>
    /// ServerError, NotEntitled and any unlisted state have no arm of their own and read as Off.
    /// </summary>
    private static StatusKind AccessColor(AccessState state) => state switch
    {
        AccessState.EntitledPendingRelease => StatusKind.Positive,
        AccessState.Checking => StatusKind.Signal,
        AccessState.TemporarilyOffline or AccessState.DeviceNotActivated
            or AccessState.LicenseDeviceConflict or AccessState.Offline
            or AccessState.ServiceBlocked or AccessState.ClockInvalid
            or AccessState.SessionInvalid
            or AccessState.UntrustedResponse => StatusKind.Warning,
        AccessState.Refunded or AccessState.Revoked
            or AccessState.Expired => StatusKind.Fault,
        _ => StatusKind.Off
    };

    /// <summary>Appends the server's reason when it adds anything to the default label,
    /// without showing the same sentence twice.</summary>
    private static string ProviderMessage(string label, ActivationResult result) =>
        result.Message is { } msg && !string.Equals(msg, label, StringComparison.OrdinalIgnoreCase)
            ? $"{label}: {msg}"
            : label;

    private static void OpenProductPage()
    {
        // Only the two listed exception types are reported through Shell.Report; any other
        // exception from the browser launch reaches the calling command.
        try
        {
            new SystemBrowser().Open(new Uri("https://tweaker-store.example/"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Shell.Report(ActivityLevel.Error, "Buy / Get MITAREL Tweaker", [ex.Message]);
        }
    }

    private void Refresh()
    {
        // Avatar raises its own notification through Set, so it is not in the list below.
        UpdateAvatar(User?.AvatarUrl);
        // Names are plain strings, so a renamed or newly added computed property must be listed
        // here or its binding will not update.
        foreach (var p in new[] { "IsSignedIn", "IsBusy", "ShowSignIn", "CanCancelSignIn", "ButtonText",
            "DisplayName", "Email", "Initial", "Provider", "ProviderText", "StatusText", "StatusKind", "Message",
            "LicenseText", "LicenseKind", "LicenseNote", "ShowDevice", "DeviceText", "ShowDeviceCount", "ShowOfflineAccess",
            "OfflineAccessText", "OfflineAccessShort", "CanDeactivate", "CanRetry", "ShowEnterKey", "IsUnlocked", "IsChecking", "ShowGateLicense", "ShowGateSignIn",
            "GateTitle", "GateBody", "GateStatusText", "GatePrimaryText", "ShowGatePrimary", "ShowGateEnterKey" })
        {
            Raise(p);
        }
        // One requery covers every command, since all their CanExecute checks read the same state.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Loads the provider avatar from its own CDN, one request per change. The
    /// avatar is a convenience, never a dependency: any failure leaves the initial tile,
    /// and the image is requested at 2x of the 36px button.</summary>
    private void UpdateAvatar(string? url)
    {
        // Equal URLs, including null to null, return at once; the URL is stored before validation
        // so a rejected one is not retried on every refresh.
        if (url == _avatarUrl)
        {
            return;
        }
        _avatarUrl = url;
        // Only absolute https URLs are loaded; null, relative or other-scheme URLs clear the
        // avatar so the initial tile shows.
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            Avatar = null;
            return;
        }
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = uri;
        image.DecodePixelWidth = 72;
        // OnLoad keeps the decoded image in memory once it has loaded.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        // The failure handler compares against the current _avatarUrl, so a late failure of an
        // older image does not clear a newer one.
        image.DownloadFailed += (_, _) =>
        {
            if (_avatarUrl == url)
            {
                Avatar = null;
            }
        };
        // The image is assigned at once, before its download has completed.
        Avatar = image;
    }

    public void Dispose()
    {
        // Stopping the timer ends further Refresh ticks; the injected service is disposed here as
        // well, so it must not be used after this view model is disposed.
        _clock.Stop();
        _account.Dispose();
    }
}
