/*
 * Gathers labels, dialog bodies, status lines and format patterns as public const string fields of
 * a static class that has no methods and no state. Each field is a compile-time constant, and the
 * C# compiler copies its value into every place that reads it, so a changed text reaches other
 * assemblies only after they are rebuilt. Many fields are composite format strings with {0}-style
 * placeholders, including several whose names have no Format suffix. Identical texts often exist
 * as separate fields, so rewording one leaves its twins as they were.
 */
namespace Tweaker.App;

// All user-facing text.
public static class S
{
    /// <summary>
    /// The product name is written out in full in many later constants rather than built from this
    /// field, so renaming the product means editing each of those strings as well. ProductFull
    /// holds the same text as a separate constant.
    /// </summary>
    public const string Product = "MITAREL Tweaker";
    /// <summary>
    /// The text "System" also appears as OverviewSystem, GameSystem and TabSystem. Each is its own
    /// constant, so changing this navigation label does not relabel the overview, game or app-list
    /// sections.
    /// </summary>
    public const string NavSystem = "System";
    public const string NavMeasure = "Measure";
    public const string NavApp = "App";

    /// <summary>
    /// Admin and StandardUser form a pair of privilege labels. StateAdmin further down holds the
    /// same "Administrator" text independently.
    /// </summary>
    public const string Admin = "Administrator";
    public const string StandardUser = "Standard user";

    public const string RestartAsAdmin = "Restart as administrator";
    /// <summary>
    /// A plain sentence with no placeholder. It can be shown as it is, without being passed through
    /// string.Format.
    /// </summary>
    public const string RestartRuntimeWarning =
        "The runtime optimizer is on. Restarting restores every process change made in this session.";
    public const string RestartCancelled = "Restart as administrator was cancelled";
    public const string RestartAsAdminHint =
        "System-wide optimizations, services and PresentMon captures need administrator rights.";

    // Restart notice for changes that need a Windows restart to take effect
    public const string RestartPending = "Restart required";
    /// <summary>
    /// Holds the same text as RestartPending, which sits just above it. RestartRequired, further
    /// down, is only "Restart" despite its name, so the three are not interchangeable.
    /// </summary>
    public const string RestartRequiredTitle = "Restart required";
    public const string RestartRequiredBody =
        "Some changes only take effect after Windows restarts. Until then, the old setting stays active.";
    /// <summary>
    /// Takes one argument placed before the suffix. Formatting it with a label "X" gives "X
    /// (undone)". Without an argument, string.Format throws a FormatException.
    /// </summary>
    public const string RestartUndoneFormat = "{0} (undone)";
    public const string RestartNow = "Restart now";
    /// <summary>
    /// CloseAnyway, RestartNow and Later are three separate button captions with no placeholders.
    /// Their wording is independent of RestartRequiredBody.
    /// </summary>
    public const string CloseAnyway = "Close anyway";
    public const string Later = "Later";
    public const string RestartFailed = "Windows could not be restarted";

    public const string OptimizeDrive = "Optimize";
    /// <summary>
    /// The percent sign sits outside the placeholder, so it is literal text and the value is
    /// printed exactly as passed. 42 gives "Optimizing 42%", while a fraction such as 0.42 would
    /// read "Optimizing 0.42%".
    /// </summary>
    public const string OptimizingDriveFormat = "Optimizing {0}%";
    /// <summary>
    /// Despite the missing Format suffix, this holds {0} and needs one argument. A drive label "D:"
    /// gives "Optimize drive D:".
    /// </summary>
    public const string OptimizeDriveTitle = "Optimize drive {0}";
    public const string OptimizeDriveBody =
        "Windows defragments the hard drive with its own Optimize Drives tool. Depending on how full and fragmented the drive is, this takes from a few minutes to over an hour. You can keep using the PC; games on this drive load more slowly until it is done. Windows also does this once a week on its own; running it now helps after copying a lot of data onto the drive.";
    public const string OptimizeNeedsAdmin =
        "Optimizing a drive needs administrator rights. You can open Windows' Optimize Drives, which asks for them itself, or restart MITAREL Tweaker as administrator to run it here with progress.";
    public const string OpenOptimizeDrives = "Open Optimize Drives";
    public const string OptimizeNow = "Optimize now";
    /// <summary>
    /// Needs two arguments in a fixed order: {0} is placed before the middle dot and {1} before the
    /// literal percent sign. "C:" and 7 give "Optimizing C: · 7%". Passing only one argument makes
    /// string.Format throw.
    /// </summary>
    public const string OptimizingDriveProgress = "Optimizing {0} · {1}%";
    /// <summary>
    /// DriveOptimized and DriveNotOptimized each take a single drive argument at {0}, inserted
    /// after the word "Drive".
    /// </summary>
    public const string DriveOptimized = "Drive {0} optimized";
    public const string DriveNotOptimized = "Drive {0} could not be optimized";

    public const string AccountTitle = "Account";
    public const string AccountSettings = "Account settings";
    /// <summary>
    /// One argument, appended after "Signed in with ". A provider name passed as {0} ends the
    /// sentence with no trailing period.
    /// </summary>
    public const string SignedInWithFormat = "Signed in with {0}";
    /// <summary>
    /// The 48-hour figure is literal text, repeated in OfflineAccessAvailable. Nothing in this
    /// class links either string to a number, so both must be edited together if the wording
    /// changes.
    /// </summary>
    public const string OfflineAccessUpTo = "Up to 48 hours";
    /// <summary>
    /// The placeholder carries a custom DateTime format: MMM is the abbreviated month name, d is
    /// the day without a leading zero, and HH:mm is 24-hour time. The month abbreviation follows
    /// the culture used when formatting, so it appears in English only under an English culture.
    /// </summary>
    public const string OfflineAccessUntilFormat = "Until {0:MMM d, HH:mm}";
    public const string AccountNotSignedIn = "Not signed in";
    public const string AccountSignedIn = "Signed in";
    /// <summary>
    /// The trailing ellipsis is the single character "…", not three periods. The same holds for
    /// AccountSigningIn and AccountRestoring, so the source file's encoding must preserve it.
    /// </summary>
    public const string AccountWaitingForBrowser = "Waiting for browser…";
    public const string AccountWaitingHint =
        "Finish signing in in your browser, then come back here.";
    public const string AccountSigningIn = "Signing in…";
    public const string AccountRestoring = "Restoring session…";
    public const string AccountContinueDiscord = "Continue with Discord";
    public const string AccountContinueGoogle = "Continue with Google";
    public const string AccountSignOut = "Sign out";

    public const string License = "License";
    public const string LicenseEnterKey = "Enter license key";
    /// <summary>
    /// BuyProduct and LicenseDialogTitle embed the product name literally, like Product, rather
    /// than concatenating the Product constant.
    /// </summary>
    public const string BuyProduct = "Buy / Get MITAREL Tweaker";
    public const string LicenseDialogTitle = "Activate MITAREL Tweaker";
    public const string LicenseKeyLabel = "License key";
    public const string LicenseActivate = "Activate";
    public const string LicenseChecking = "Checking license…";
    public const string LicenseActivated = "License activated";
    public const string LicenseActiveShort = "Active";
    public const string LicenseInvalid = "Invalid license key";
    /// <summary>
    /// The license result texts (LicenseInvalid, LicenseAlreadyLinked, LicenseRefused,
    /// LicenseNetworkError) are plain sentences without placeholders or trailing periods.
    /// LicenseSignInFirst and the later hints do end with periods.
    /// </summary>
    public const string LicenseAlreadyLinked = "License already linked to another account";
    public const string LicenseRefused = "License key not accepted";
    public const string LicenseNetworkError = "Network error";
    public const string LicenseSignInFirst = "Sign in to activate a license.";
    public const string LicenseSignInAgainHint = "Sign out and sign in again, then try once more.";
    public const string LicenseBusy = "An activation is already running.";

    public const string AccessActive = "License active";
    /// <summary>
    /// One argument for the remaining hours. The text is always plural, so 1 gives "Offline mode —
    /// 1 hours remaining". The separate AccessOfflineLastHour text covers the under-an-hour case
    /// and has no placeholder. The dash is an em dash character.
    /// </summary>
    public const string AccessOfflineHoursFormat = "Offline mode — {0} hours remaining";
    public const string AccessOfflineLastHour = "Offline mode — less than an hour remaining";
    public const string AccessInternetRequired = "Internet connection required";
    public const string AccessServiceUnavailable = "License server unavailable";
    public const string AccessNoLicense = "No license";
    public const string AccessRefunded = "License refunded";
    public const string AccessRevoked = "License revoked";
    public const string AccessExpired = "License expired";
    /// <summary>
    /// The Access* fields are short status labels with no placeholders. Their longer explanations
    /// live in the Gate*Body fields, which are separate constants worded independently.
    /// </summary>
    public const string AccessDeviceLimit = "License activated on another device";
    public const string AccessDeactivated = "This PC is deactivated";
    public const string AccessSessionExpired = "Session expired — sign in again";
    public const string AccessServerError = "License server problem";

    public const string Device = "Device";
    /// <summary>
    /// The count is fixed text, not a format pattern, so it always reads "1 / 1" whatever values
    /// exist elsewhere.
    /// </summary>
    public const string DeviceCount = "1 / 1";
    public const string DeviceOtherPc = "Activated on another PC";
    public const string OfflineAccess = "Offline access";
    public const string OfflineAccessAvailable =
        "Available for up to 48 hours after the last successful verification";
    /// <summary>
    /// Uses the same MMM d, HH:mm date pattern as OfflineAccessUntilFormat, followed by a period
    /// and a second sentence. Only {0} is read, so one DateTime argument is enough.
    /// </summary>
    public const string OfflineAccessEndsFormat =
        "Ends {0:MMM d, HH:mm}. Connect to the internet to continue after that.";
    public const string DeactivateDevice = "Deactivate this device";
    public const string DeactivateTitle = "Deactivate this PC?";
    /// <summary>
    /// Describes deactivation as freeing the license for another PC. GateDeactivatedBody and
    /// ActivateHere use matching wording as separate literals.
    /// </summary>
    public const string DeactivateBody =
        "MITAREL Tweaker locks on this PC, and the license can then be activated on another PC. You can activate this PC again later, as long as no other PC has taken its place.";
    public const string DeactivateConfirm = "Deactivate";
    public const string DeactivateFailed = "This PC could not be deactivated";
    public const string ActivateHere = "Activate on this PC";

    public const string GateCheckingTitle = "Checking your license";
    public const string GateSignInTitle = "Sign in to use MITAREL Tweaker";
    public const string GateSignInBody =
        "MITAREL Tweaker needs an account with an active license. Sign in with the account you bought it with.";
    public const string GateLicenseTitle = "Activate your license";
    public const string GateLicenseBody =
        "This account has no active license yet. Enter the license key from your purchase to unlock MITAREL Tweaker.";
    public const string GateInactiveBody =
        "This license is no longer active, so MITAREL Tweaker is locked. If you have another license key, enter it here.";
    /// <summary>
    /// GateDeviceLimitBody names the path "Account › Deactivate this device" as text. It matches
    /// AccountTitle and DeactivateDevice only by wording, not by reference, and the › is a literal
    /// character.
    /// </summary>
    public const string GateDeviceLimitBody =
        "A license works on one PC at a time. Open MITAREL Tweaker on the other PC and choose Account › Deactivate this device, then retry here. If you no longer have that PC, contact support to reset it.";
    public const string GateDeactivatedBody =
        "The license is free for another PC. To use MITAREL Tweaker here again, activate this PC.";
    public const string GateInternetBody =
        "MITAREL Tweaker could not reach the license server, and this PC has no valid offline access. Connect to the internet, then retry.";
    public const string GateServiceBody =
        "Your internet connection works, but the license server cannot check licenses right now, so MITAREL Tweaker stays locked. Try again in a few minutes.";
    /// <summary>
    /// A plain sentence about the system clock running earlier than the last check. No value is
    /// inserted, so the time difference is never shown in this message.
    /// </summary>
    public const string GateClockBody =
        "The system clock is earlier than the last license check, so offline access is paused. Correct the clock or connect to the internet, then retry.";
    public const string GateSessionBody =
        "The license server did not accept your session. Sign out and sign in again.";
    /// <summary>
    /// GateServiceBody and GateServerBody both end with advice to retry later. They are distinct
    /// constants, so one can be reworded without touching the other.
    /// </summary>
    public const string GateServerBody =
        "The license server sent an answer MITAREL Tweaker could not verify, so MITAREL Tweaker stays locked. Try again in a few minutes.";
    public const string ReportBug = "Report a bug";
    /// <summary>
    /// ReportBugHint and SupportPageFailed are plain sentences. The first describes where the
    /// action leads, and the second is a failure message with no placeholder for error details.
    /// </summary>
    public const string ReportBugHint = "Opens the MITAREL Discord in your browser.";
    public const string SupportPageFailed = "Could not open the support page.";

    public const string Activity = "Activity";
    public const string ActivityTitle = "Activity in this session";
    /// <summary>
    /// ActivityEmpty is a complete sentence with a trailing period, while ActivityTitle above it
    /// has none.
    /// </summary>
    public const string ActivityEmpty = "Nothing has happened in this session yet.";
    public const string Close = "Close";
    public const string Cancel = "Cancel";
    public const string Ok = "OK";
    public const string Ready = "Ready";
    public const string JustNow = "Just now";
    /// <summary>
    /// MinutesAgo and HoursAgo each take one number. 5 gives "5 min ago" and 2 gives "2 h ago".
    /// JustNow and NotYet are fixed texts with no placeholder.
    /// </summary>
    public const string MinutesAgo = "{0} min ago";
    public const string HoursAgo = "{0} h ago";
    public const string NotYet = "Not yet";
    public const string ActionFailed = "Action failed";
    public const string Details = "Details";
    public const string Undo = "Undo";
    public const string Apply = "Apply";
    public const string Unavailable = "Unavailable";

    public const string Games = "Games";
    /// <summary>
    /// GamesSubtitle contains no placeholder, so it can be shown as it is. It states that graphics
    /// settings are never changed, a claim repeated in GamePresetNote and GamePacingNote.
    /// </summary>
    public const string GamesSubtitle = "MITAREL Tweaker optimizes a game while it runs and restores everything when it ends. Nothing here changes graphics settings.";
    public const string GameAddCustom = "Add custom game";
    public const string GameAddedFormat = "{0} added";
    public const string GameCustom = "Custom";
    public const string GameNotDetected = "Not detected";
    public const string GamePathInvalidShort = "Path no longer valid";
    /// <summary>
    /// Holds the same "Games" text as Games. BackToExperiments likewise repeats Experiments.
    /// </summary>
    public const string GamesBack = "Games";
    public const string GameUnknown = "Unknown";
    public const string GameNotDetectedTitle = "Game not detected";
    public const string GameNotDetectedBody = "We couldn't locate this game automatically.";
    public const string GameSelectExecutable = "Select executable";
    public const string GameSelectInstallFolder = "Select installation folder";
    public const string GamePathInvalidTitle = "Installation path is no longer valid";
    public const string GamePathInvalidBody =
        "The game's executable is no longer at the saved location. It may have been moved or uninstalled.";
    public const string GameLocateAgain = "Locate again";
    public const string GameChangePath = "Change path";
    /// <summary>
    /// One argument, placed after "Locate ". A game name "X" gives "Locate X".
    /// </summary>
    public const string GameLocateFormat = "Locate {0}";
    public const string GameLocateTitle = "Select the game";
    public const string GameSelectExeOnly = "Select the game's .exe file.";
    public const string GameSelectFolder = "Select the installation folder";
    /// <summary>
    /// Uses the file-dialog filter syntax of display text and pattern separated by "|". A further
    /// file type must be appended as another "label|pattern" pair, because an unpaired segment is
    /// rejected by the common file dialogs.
    /// </summary>
    public const string GameExeFilter = "Programs (*.exe)|*.exe";
    public const string GameMismatchTitle = "This may not be the right game";
    public const string GameUseAnyway = "Use anyway";
    /// <summary>
    /// Holds the same "Remove {0}" text as FiveMRemoveFormat, with one argument. The two are
    /// separate constants.
    /// </summary>
    public const string GameRemoveFormat = "Remove {0}";
    public const string GameRemoveBody =
        "MITAREL Tweaker forgets this game and its settings. The game itself is not touched.";
    public const string GameRemove = "Remove";
    public const string GameRemoveCustom = "Remove game";

    public const string GameSettingUnavailable = "Not available on this PC";
    /// <summary>
    /// Starts with a lowercase letter, unlike most neighbouring labels. Its wording differs from
    /// ManagedOnByMitarel and ManagedOffByMitarel.
    /// </summary>
    public const string GameSetByMitarel = "set by MITAREL";
    public const string GameApplySetting = "Turn off";

    public const string GameSystem = "System";
    public const string GameCpuLabel = "Processor";
    public const string GameGpuLabel = "Graphics";
    public const string GameDisplayLabel = "Display";
    /// <summary>
    /// Needs three arguments in order: {0} before the middle dot, {1} as the performance-core count
    /// and {2} as the efficiency-core count. "CPU", 8 and 16 give "CPU · hybrid, 8 performance + 16
    /// efficiency cores". Fewer than three arguments make string.Format throw.
    /// </summary>
    public const string GameHybridCpuFormat = "{0} · hybrid, {1} performance + {2} efficiency cores";

    public const string GamePreset = "Preset";
    /// <summary>
    /// Names the three presets in the same words as PresetCompetitive, PresetBalanced and
    /// PresetQuality, but as copied text. Renaming a preset means editing this note too.
    /// </summary>
    public const string GamePresetNote =
        "Competitive: lowest latency and steady 1% lows, background programs held back. Balanced: performance without aggressive changes. Quality: Windows decides, nothing is changed. Presets never change graphics.";
    public const string PresetCompetitive = "Competitive";
    public const string PresetBalanced = "Balanced";
    public const string PresetQuality = "Quality";
    /// <summary>
    /// PresetCustom and GameCustom both hold "Custom" as independent constants.
    /// </summary>
    public const string PresetCustom = "Custom";

    public const string GamePerformance = "While the game runs";
    public const string GameRuntimeLabel = "Runtime optimizer";
    public const string GameRuntimeOn = "On";
    /// <summary>
    /// Contains a middle dot separator. Unlike GameRuntimeOn, it is a whole status phrase rather
    /// than a single word.
    /// </summary>
    public const string GameRuntimeOff = "Off · these settings need it";
    public const string GameStartRuntime = "Turn on";
    public const string GameUsingGlobal =
        "Shown: the global runtime settings, which apply to this game until you change something here.";
    public const string GameSettingsSavedRunning = "Saved. Applies from the next start of the game.";
    public const string GameSettingsSavedOff = "Saved. Turn on the runtime optimizer to use these settings.";

    public const string GamePriorityTitle = "Process priority";
    /// <summary>
    /// The promise about realtime priority is only text here. Nothing in this class enforces it, so
    /// the wording has to be kept in line with what the application actually does.
    /// SetPriorityDetail makes the same promise separately.
    /// </summary>
    public const string GamePriorityNote =
        "Set while the game runs, back to normal when it ends. Realtime is never used.";
    public const string PriorityDefault = "Default";
    public const string PriorityAboveNormal = "Above normal";
    public const string PriorityHigh = "High";

    public const string GameCpuTitle = "CPU scheduling";
    public const string CpuAutomatic = "Automatic";
    public const string CpuPreferPerformance = "Prefer performance cores";
    public const string CpuPerformanceOnly = "Performance cores only";
    /// <summary>
    /// CpuNote and CpuPerformanceOnlyNote repeat the option names from CpuPreferPerformance and
    /// CpuPerformanceOnly as literal text, so renaming an option means editing its note as well.
    /// </summary>
    public const string CpuNote =
        "Prefer performance cores uses Windows' high-performance QoS: the game stays on fast cores and is never throttled, also in the background.";
    public const string CpuPerformanceOnlyNote =
        "Experimental. The game's default CPU sets are limited to the performance cores (Windows CPU sets, not a hard affinity mask). Measure before keeping it.";
    public const string CpuNotHybrid =
        "This processor has one kind of core, so Windows schedules games well on its own. Automatic is the right choice.";

    public const string GameBackgroundEfficiencyTitle = "Background programs in efficiency mode";
    public const string GameBackgroundEfficiencyBody =
        "Known launchers, sync clients, updaters and RGB tools run in efficiency mode (efficient cores, lower clocks) while the game runs.";
    public const string GameBackgroundGuardTitle = "Background guard";
    /// <summary>
    /// A plain sentence; the claim about disk priority is wording only.
    /// GameBackgroundEfficiencyBody and SetEcoQosDetail describe the same background programs in
    /// separate texts.
    /// </summary>
    public const string GameBackgroundGuardBody =
        "The same programs also get below-normal CPU priority and low memory priority. Windows has no supported way to lower another program's disk priority, so their disk activity is not throttled directly.";

    public const string GameWindows = "Windows";
    public const string GameDvrTitle = "Game Bar background recording";
    /// <summary>
    /// The embedded double quotes are escaped as \" inside the C# literal, so the displayed text
    /// shows plain quotation marks around the quoted phrase.
    /// </summary>
    public const string GameDvrBody =
        "\"Record what happened\" encodes the game image all the time. Turning it off keeps manual recordings and screenshots, and does not change Game Mode.";
    public const string GameDvrOn = "Recording";
    public const string GameDvrOff = "Off";

    public const string GamePcieTitle = "PCI Express power saving";
    /// <summary>
    /// GamePcieBody begins with "Experimental.", like CpuPerformanceOnlyNote, SetPriorityDetail and
    /// SetHighQosDetail. Each prefix is part of its own literal, not added from a shared constant.
    /// </summary>
    public const string GamePcieBody =
        "Experimental. Link State Power Management off on AC power: may reduce wake-up latency of the GPU and SSD, increases power draw.";
    public const string GamePcieOn = "On (power saving)";
    public const string GamePcieOff = "Off";

    public const string GameModeTitle = "Game Mode";
    public const string GameModeBody =
        "Keep it on. Windows keeps its state in Settings, where MITAREL cannot verify it.";

    public const string GameGpu = "Graphics driver";
    public const string GameGpuProfileTitle = "Per-game driver profile";
    /// <summary>
    /// The menu path inside the text uses › as a separator between menu levels. The character is
    /// literal, as in HardwareAutoTuningPath.
    /// </summary>
    public const string GpuProfileNvidia =
        "Not changed by MITAREL: per-game NVIDIA profiles need NVIDIA's profile interface, which MITAREL does not use. Set Power management mode (Prefer maximum performance) and Low Latency Mode per game in NVIDIA App › Graphics › Program settings.";
    public const string GpuProfileAmd =
        "Not changed by MITAREL: AMD's interface offers these settings only globally. Per-game profiles are in AMD Software › Gaming › the game's tile.";
    public const string GpuProfileOther = "Not available for this graphics card.";
    public const string GameLowLatencyTitle = "Low latency";
    public const string GameVrrTitle = "Variable refresh rate";
    /// <summary>
    /// GameVrrBody is a plain sentence and inserts no detected state. It describes what cannot be
    /// read, so it has no placeholder.
    /// </summary>
    public const string GameVrrBody =
        "Windows does not report whether G-SYNC or FreeSync is on. Check it in the GPU driver.";

    public const string GameCapTitle = "Frame cap";
    public const string GamePacingNote =
        "Advice only: frame caps and low-latency modes are set in the game or the GPU driver.";

    public const string FiveMCacheLabel = "Cache";
    /// <summary>
    /// Needs two arguments, {0} before "temporary" and {1} before "server downloads". Both are
    /// inserted as passed, so any size units must already be part of each argument.
    /// </summary>
    public const string FiveMCacheFormat = "{0} temporary · {1} server downloads";
    public const string FiveMClearTemporary = "Clear temporary cache";
    public const string FiveMRepairCache = "Repair cache";
    /// <summary>
    /// FiveMClearTemporaryBody and FiveMRepairBody describe two levels of clearing. The second says
    /// "Also", so its meaning depends on being read after the first.
    /// </summary>
    public const string FiveMClearTemporaryBody =
        "Removes the browser and helper caches FiveM rebuilds on its own. Server list, favourites, settings, mods and GTA V files are kept.";
    public const string FiveMRepairBody =
        "Also removes the assets downloaded from servers. Each server downloads its resources again on your next join, which can take a while. Use it when a server shows missing or broken content.";
    public const string FiveMCacheNote =
        "Maintenance for loading problems, not an FPS improvement. FiveM must be closed.";
    public const string FiveMRemoveFormat = "Remove {0}";
    /// <summary>
    /// One argument, placed before "freed". An already formatted size such as "120 MB" gives "FiveM
    /// cache: 120 MB freed".
    /// </summary>
    public const string FiveMFreedFormat = "FiveM cache: {0} freed";

    public const string GameRunBenchmark = "Run game benchmark";
    public const string GameApplyRecommended = "Apply recommended";
    public const string GameApplyRecommendedBody =
        "These changes are made. Each one can be undone with Revert changes.";
    /// <summary>
    /// Holds {0} despite having no Format suffix. A preset label such as PresetBalanced gives
    /// "Preset Balanced for this game".
    /// </summary>
    public const string GameRecommendedPreset = "Preset {0} for this game";
    public const string GameRecommendedDvr = "Game Bar background recording off";
    public const string GameRevert = "Revert changes";
    public const string GameRevertBody =
        "Puts this game back to the global runtime settings and undoes the Windows settings MITAREL changed on this page. Settings that were changed outside MITAREL stay as they are.";
    public const string GameRevertSettings = "This game's runtime settings back to the global ones";
    /// <summary>
    /// One argument placed before the colon. A setting label "X" gives "X: restore the previous
    /// value".
    /// </summary>
    public const string GameRevertWindowsFormat = "{0}: restore the previous value";
    public const string GameReverted = "Reverted. The global runtime settings apply to this game again.";

    public const string GameDetected = "Detected";
    public const string GameOptimized = "Optimized while it runs";
    public const string GameRuntimeOffShort = "Runtime optimizer off";
    public const string GameOwnProfile = "own profile";
    public const string GameNotSetUp = "Click to locate";
    public const string GameAddCustomHint = "Any game, by its .exe";
    public const string GameLibraryNote =
        "Pick a game to see what MITAREL reads from its settings and what it changes while you play.";
    public const string GameGeneral = "General optimizations";
    public const string GameGeneralBlurb =
        "Priority, CPU scheduling, background programs and Windows settings, shared by all games.";
    /// <summary>
    /// Two arguments. {0} comes before "preset" and {1} after "runtime optimizer". PresetBalanced
    /// and On give "Balanced preset · runtime optimizer On", keeping the capital letter of On.
    /// </summary>
    public const string GameGeneralSummaryFormat = "{0} preset · runtime optimizer {1}";
    public const string GameDisplayLatency = "Display and latency";
    /// <summary>
    /// One argument after "Read from ". HardwarePresetFormat, HardwareLastChangeFormat and
    /// HardwareFailedFormat likewise take a single value each.
    /// </summary>
    public const string GameReadFromFormat = "Read from {0}";
    public const string GameInsightsNote =
        "Read-only: MITAREL shows these values from the game's own files and never edits them. Change them in the game.";
    public const string GameCacheSection = "FiveM cache";

    public const string Hardware = "Hardware";
    public const string HardwareSubtitle =
        "Graphics card, cooling and platform. Only what this GPU and driver actually support is offered.";
    public const string HardwareDetecting = "Detecting graphics card…";
    public const string HardwareUnknownVendor = "Unknown vendor";
    public const string HardwareDriver = "Driver";
    public const string HardwareGpuStatus = "GPU status";
    public const string HardwarePlatform = "Platform";
    public const string HardwarePresets = "Presets";
    /// <summary>
    /// Plain sentence with no placeholder. It describes preset behaviour in words that
    /// HardwarePreviewBody and HardwareNothingToChange restate separately.
    /// </summary>
    public const string HardwarePresetsDetail =
        "Each preset shows exactly what it changes before anything is applied. Settings this GPU does not support are skipped.";
    public const string HardwarePreviewApply = "Preview & apply";
    public const string HardwarePresetFormat = "{0} preset";
    public const string HardwareGraphics = "Graphics settings";
    public const string HardwareRevert = "Revert last change";
    public const string HardwareLastChangeFormat = "Last change: {0}";
    public const string HardwareRestoreOriginal = "Restore original settings";
    public const string HardwareRestoreTitle = "Restore original GPU settings?";
    public const string HardwareRestoreBody =
        "Every graphics setting MITAREL Tweaker changed on this GPU goes back to its value before the first change.";
    public const string HardwareRestoreConfirm = "Restore";
    public const string HardwareRestored = "Original GPU settings restored";
    public const string HardwareReverted = "Last GPU change reverted";
    public const string HardwarePreviewBody =
        "These settings will change. The current values are saved first, so you can revert.";
    public const string HardwareConflictBody =
        "This setting cannot be combined with others that are on. These changes are needed together:";
    public const string HardwareUndoNote = "Use \"Revert last change\" on the Hardware page to undo.";
    public const string HardwareNothingToChange =
        "This GPU already uses these settings, or does not support them.";
    public const string HardwareChangeFailed = "Change not possible";
    public const string HardwareFailedFormat = "{0} failed";
    /// <summary>
    /// HardwareRolledBack and HardwareNotRolledBack are the two alternative follow-up sentences
    /// after a failed change. Neither has a placeholder naming the affected values.
    /// </summary>
    public const string HardwareRolledBack = "Everything that was already changed was put back.";
    public const string HardwareNotRolledBack = "Some values could not be put back; check them in the vendor's software.";

    public const string HardwareAutoTuning = "Automatic GPU tuning";
    public const string HardwareAutoTuningTitle = "NVIDIA Automatic Tuning";
    public const string HardwareAutoTuningPathLabel = "In NVIDIA App open";
    /// <summary>
    /// The path uses the › character as its separator. It is a single literal string, not parts
    /// joined at run time.
    /// </summary>
    public const string HardwareAutoTuningPath = "System › Performance › Automatic Tuning";
    public const string HardwareOpenNvidia = "Open NVIDIA App";
    public const string HardwareMeasure = "Measure before / after";
    public const string HardwareNvidiaAppFailed = "NVIDIA App could not be opened";

    public const string HardwareCooling = "GPU cooling";
    public const string HardwareFanCurrent = "Current fan";
    public const string HardwareFanMode = "Mode";
    public const string HardwareFanModeUnavailable =
        "Not available for this GPU through the vendor's official interface.";
    /// <summary>
    /// Needs four arguments in order: {0}–{1} is the fan-speed range and {2}–{3} the temperature
    /// range. 30, 100, 40 and 90 give "The driver accepts 30–100 % fan speed and 40–90 °C curve
    /// points." The en dash and degree sign are literal characters.
    /// </summary>
    public const string HardwareFanRangesFormat =
        "The driver accepts {0}–{1} % fan speed and {2}–{3} °C curve points.";
    /// <summary>
    /// The shorter form uses only {0} and {1}, the first pair of HardwareFanRangesFormat, so two
    /// arguments are enough.
    /// </summary>
    public const string HardwareFanSpeedRangeFormat = "The driver accepts {0}–{1} % fan speed.";
    public const string HardwareFanCustom = "Custom curve";
    public const string HardwareFanTemperature = "Temperature (°C)";
    public const string HardwareFanSpeed = "Fan speed (%)";
    public const string HardwareFanApplyCustom = "Apply curve";
    public const string HardwareFanRestoreAutomatic = "Restore automatic";
    /// <summary>
    /// One argument, placed between "Apply" and "cooling?". A mode label "automatic" gives "Apply
    /// automatic cooling?", so the case of the argument appears as passed.
    /// </summary>
    public const string HardwareFanConfirmFormat = "Apply {0} cooling?";
    public const string HardwareFanConfirmBody =
        "The current fan setting is saved first. If the driver rejects the change, the previous setting is put back.";
    public const string HardwareFanUndoNote =
        "\"Restore automatic\" returns the fans to the driver's own control.";
    /// <summary>
    /// One argument followed by a space and a percent sign. 100 gives "Fans run at a fixed 100 %
    /// (the highest speed the driver allows)".
    /// </summary>
    public const string HardwareFanFixedFormat =
        "Fans run at a fixed {0} % (the highest speed the driver allows)";
    public const string HardwareFanAutomatic = "The driver's automatic fan control";
    /// <summary>
    /// One argument after the colon. HardwareFanFixedFormat's result or HardwareFanAutomatic would
    /// each read as "GPU cooling: …" with that text appended.
    /// </summary>
    public const string HardwareFanAppliedFormat = "GPU cooling: {0}";
    public const string HardwareFanRestored = "The previous fan setting was put back.";

    public const string HwTemperature = "GPU temperature";
    public const string HwUtilization = "GPU utilization";
    public const string HwClock = "GPU clock";
    public const string HwVramClock = "VRAM clock";
    public const string HwVram = "VRAM usage";
    public const string HwFan = "Fan";
    public const string HwPower = "Power draw";
    public const string HwPowerLimit = "Power limit";
    /// <summary>
    /// The Hw* fields are short metric captions with no units or placeholders. Any value and unit
    /// has to be supplied next to them, not inside them.
    /// </summary>
    public const string HwThermal = "Throttling";
    public const string HwSupported = "Supported";
    public const string HwNotSupported = "Not supported";

    /// <summary>
    /// HwAlreadyOptimal and HwActionRecommended are two opposite fixed status texts without
    /// placeholders.
    /// </summary>
    public const string HwAlreadyOptimal = "Already optimal";
    public const string HwActionRecommended = "Action recommended";

    public const string Refresh = "Refresh";
    public const string Yes = "Yes";
    public const string No = "No";
    public const string On = "On";
    public const string Off = "Off";
    public const string NotResponding = "Not responding";

    public const string Overview = "Overview";
    public const string Performance = "Performance";
    public const string Customize = "Customize";
    public const string Debloat = "Debloat";
    public const string Runtime = "Runtime";
    public const string Startup = "Startup";
    public const string Memory = "Memory";
    public const string Benchmark = "Benchmark";
    public const string History = "History";
    public const string Settings = "Settings";

    public const string NewScan = "New scan";
    public const string Scanning = "Scanning system";
    public const string ScanComplete = "Scan complete";
    public const string ScanInterrupted = "Scan interrupted";
    public const string ScanCancelled = "Scan cancelled";
    public const string ScanCancelledDetail = "Results from the previous scan are still shown.";
    /// <summary>
    /// ScanChecks needs two arguments. 3 and 8 give "3 of 8 checks completed". ScanPhase and
    /// BatchProgress follow the same {0}-of-{1} order.
    /// </summary>
    public const string ScanChecks = "{0} of {1} checks completed";
    public const string ScanPhase = "Step {0} of {1}";
    /// <summary>
    /// Joins two already formatted pieces with a middle dot. Findings1 and RecommendationsN
    /// formatted with 2 would give "1 finding · 2 recommendations".
    /// </summary>
    public const string ScanSummary = "{0} · {1}";
    /// <summary>
    /// Findings1 and Recommendations1 are singular texts without placeholders. FindingsN with 1
    /// would read "1 findings", which is why the singular form is a separate constant.
    /// </summary>
    public const string Findings1 = "1 finding";
    public const string FindingsN = "{0} findings";
    public const string Recommendations1 = "1 recommendation";
    public const string RecommendationsN = "{0} recommendations";
    public const string Retry = "Retry";
    public const string ViewDetails = "View details";
    public const string ScanKeptResults = "Results that were already collected are kept.";

    public const string OverviewSystem = "System";
    public const string OverviewState = "System state";
    public const string OverviewLive = "Live";
    public const string LastMinute = "Last 60 s";
    public const string OverviewFindings = "Top findings";
    public const string OverviewBottleneck = "Bottleneck";
    public const string OverviewNoFindings = "No misconfiguration found.";
    public const string OverviewOtherObservations = "Other observations";
    public const string StateAdmin = "Administrator";
    public const string StateRuntime = "Runtime";
    public const string StateActiveTweaks = "Active optimizations";
    public const string StateFindings = "Findings";
    public const string StateLastScan = "Last scan";
    public const string Inspect = "Inspect";
    public const string ViewOptimization = "View optimization";

    public const string PotentialEffect = "Potential effect";
    public const string WhatToDo = "What to do";
    public const string WhyItMatters = "Why it matters";
    public const string Measured = "Measured";

    public const string WhatHelps = "What helps";
    public const string AlsoNoticed = "Also noticed";
    public const string Certainty = "Certainty:";

    public const string NotMeasured = "Not measured yet";
    public const string NotMeasuredDetail =
        "A capture in a game shows whether the CPU, the GPU or a frame cap sets the frame rate. That decides which optimizations can help.";
    public const string OpenBenchmark = "Open benchmark";
    public const string ReviewOptimizations = "Review optimizations";

    public const string HeadlineAllGood = "Nothing needs attention";
    public const string HeadlineIssues1 = "1 thing needs attention";
    /// <summary>
    /// HeadlineIssuesN takes a count. 3 gives "3 things need attention". The singular
    /// HeadlineIssues1 and HeadlineAllGood have no placeholder.
    /// </summary>
    public const string HeadlineIssuesN = "{0} things need attention";

    /// <summary>
    /// Two counts, {0} recommended and {1} active. 5 and 2 give "5 recommended for this PC · 2
    /// active".
    /// </summary>
    public const string PerformanceSubtitle = "{0} recommended for this PC · {1} active";
    public const string ApplyRecommended = "Apply recommended";
    public const string RecommendedForThisPc = "Recommended for this PC";
    public const string FilterRecommended = "Recommended";
    public const string FilterAll = "All";
    public const string FilterActive = "Active";
    public const string SetOutsideMitarel = "Set outside MITAREL";
    public const string TurnedOffByMitarel = "Turned off by MITAREL";
    public const string SetInWindows = "Set in Windows";
    public const string OpenInWindows = "Open in Windows";
    public const string WindowsSettingFailed = "Windows Settings could not be opened";
    public const string CurrentState = "Current state";
    public const string ManagedByMitarel = "Managed by MITAREL";
    public const string ManagedOnByMitarel = "Yes, MITAREL turned this on";
    public const string ManagedOffByMitarel = "Yes, MITAREL turned this off";
    public const string ManagedOutside = "No, set by Windows, another tool or you";
    /// <summary>
    /// ManagedNo is a bare "No" and holds the same text as the No constant. ManagedOutside is the
    /// longer answer naming who else may have set the value.
    /// </summary>
    public const string ManagedNo = "No";
    public const string PartiallySet = "Partially set";
    /// <summary>
    /// HintRevert, HintTurnOff and HintRestore describe the three management states that are listed
    /// under ManagedOnByMitarel, ManagedOutside and ManagedOffByMitarel.
    /// </summary>
    public const string HintRevert = "Turned on by MITAREL. Turning it off reverts MITAREL's change.";
    public const string HintTurnOff =
        "Set outside MITAREL. Turning it off saves the current value first, so it can be restored.";
    public const string HintRestore = "Turned off by MITAREL. Turning it on restores the previous value.";
    /// <summary>
    /// Escaped quotes inside the literal display as plain quotation marks. The text has no
    /// placeholder naming the setting.
    /// </summary>
    public const string SetOutsideLocked =
        "Set outside MITAREL. This setting has no single \"off\" value, so MITAREL does not change it; change it in Windows. MITAREL only reverts its own changes.";
    /// <summary>
    /// TurnedOffFormat and CouldNotTurnOff each take one name. "X" gives "Turned off X" and "Could
    /// not turn off X".
    /// </summary>
    public const string TurnedOffFormat = "Turned off {0}";
    public const string CouldNotTurnOff = "Could not turn off {0}";
    public const string TurnedOffRestoreNote = "The previous value is saved. Turn it on again to restore it.";
    /// <summary>
    /// A plain sentence. It reports that a write happened without a placeholder for which value was
    /// written.
    /// </summary>
    public const string StateNotConfirmed =
        "The value was written, but Windows does not report the new state. Nothing else was changed.";
    public const string SearchOptimizations = "Search optimizations";
    public const string ImpactLabel = "Impact:";
    public const string NothingMatches = "Nothing matches this filter.";
    public const string Current = "Current";
    public const string Target = "Target";
    public const string HowItWorks = "How it works";
    public const string SideEffects = "Possible side effects";
    public const string DoNotApplyWhen = "Do not apply when";
    public const string MeasurementMethod = "Measurement method";
    public const string TechnicalChanges = "Technical changes";
    public const string Evidence = "Evidence";
    public const string Sources = "Sources";
    public const string RunAbTest = "Run A/B test";
    public const string AdminRequired = "Administrator required";
    /// <summary>
    /// Despite its name this is only "Restart". The longer "Restart required" text is held by
    /// RestartPending and RestartRequiredTitle.
    /// </summary>
    public const string RestartRequired = "Restart";
    public const string Risk = "Risk";
    public const string OnByDefault = "On by default";

    public const string Maintenance = "Maintenance";
    public const string MaintenanceBlurb = "One-off actions. Nothing stays switched on.";
    public const string CreateRestorePoint = "Create restore point";
    /// <summary>
    /// The once-per-day limit is part of the sentence. Nothing in this class checks or computes it.
    /// </summary>
    public const string CreateRestorePointDetail =
        "A Windows restore point before larger changes. Windows creates at most one per day.";
    public const string CleanTemp = "Clean temporary files";
    /// <summary>
    /// {0} sits directly after "folder" with no space and before the period, so the argument is
    /// appended exactly as given. Any argument that needs separation must bring its own leading
    /// space or punctuation.
    /// </summary>
    public const string CleanTempDetail = "Removes temporary files older than a day from your temp folder{0}.";
    /// <summary>
    /// Two arguments: {0} is a file count and {1} a size inserted as passed. 12 and "40 MB" give
    /// "12 files, 40 MB".
    /// </summary>
    public const string CleanTempSize = "{0} files, {1}";

    public const string Measuring = "Measuring";
    public const string ApplyingOptimizations = "Applying optimizations";
    public const string RemovingApps = "Removing apps";
    public const string ItemPending = "Pending";
    public const string ItemRunning = "Applying";
    public const string ItemRemoving = "Removing";
    public const string ItemDone = "Completed";
    public const string ItemFailed = "Failed";
    /// <summary>
    /// The Item* fields are short per-item states. ItemRunning reads "Applying" and ItemRemoving
    /// "Removing", so the state texts differ between apply and remove batches.
    /// </summary>
    public const string ItemSkipped = "Skipped";
    public const string BatchProgress = "{0} of {1}";
    public const string Done = "Done";
    /// <summary>
    /// AppliedFormat, UndoneFormat, CouldNotApply and CouldNotUndo each take one name at {0}. The
    /// last two have no Format suffix but still need that argument.
    /// </summary>
    public const string AppliedFormat = "Applied {0}";
    public const string UndoneFormat = "Undid {0}";
    public const string CouldNotApply = "Could not apply {0}";
    public const string CouldNotUndo = "Could not undo {0}";

    public const string AdminNeededTitle = "Administrator rights required";
    public const string AdminNeededBody = "This optimization requires administrator privileges.";
    public const string AdminNeededUndoBody = "Undoing this change requires administrator privileges.";
    public const string AdminNeededFanBody = "Fan control requires administrator privileges.";
    public const string ContinueAsAdmin = "Continue as administrator";
    public const string Dismiss = "Dismiss";

    public const string NotAdvisedTitle = "Not advised for this PC";
    /// <summary>
    /// A plain sentence stating that a snapshot is kept. ConfirmBatchBody states the same idea for
    /// a batch in separate wording.
    /// </summary>
    public const string NotAdvisedBody = "This optimization is contraindicated here. It is still applied with a snapshot and can be undone.";
    public const string ApplyAnyway = "Apply anyway";

    public const string ConflictTitle = "Value was changed elsewhere";
    public const string ConflictBody =
        "After the change, Windows, an app or you changed the value again. Undoing overwrites that with the original value.";
    public const string RestoreOriginal = "Restore original value";

    /// <summary>
    /// Takes the count at {0}, and the word stays plural. 1 gives "Apply 1 recommended
    /// optimizations".
    /// </summary>
    public const string ConfirmBatchTitle = "Apply {0} recommended optimizations";
    public const string ConfirmBatchBody = "The previous state is saved as one snapshot, so every change can be undone.";

    public const string RebootNote = "Some changes take effect after a restart.";
    public const string BenchmarkNote = "This optimization should be measured. Run A/B test is the better path.";

    public const string CustomizeSubtitle = "Taskbar, File Explorer and appearance. Every change can be undone in History.";
    public const string RestartExplorer = "Restart File Explorer";
    public const string ExplorerPending = "Some changes appear after File Explorer restarts. Open Explorer windows will close.";
    public const string SignOutPending = "Some changes take full effect after you sign out and back in.";
    public const string NotOneOfOurs = "Custom value";

    public const string DebloatSubtitle =
        "Preinstalled Store apps for your account. Removed apps can be restored while Windows keeps their files.";
    public const string TabRecommended = "Recommended";
    public const string TabInstalled = "Installed";
    public const string TabSystem = "System";
    public const string SearchApps = "Search apps";
    public const string SelectRecommended = "Select recommended";
    public const string ClearSelection = "Clear selection";
    public const string RemoveSelected = "Remove selected";
    public const string ReviewAndRemove = "Review and remove";
    /// <summary>
    /// SelectedCount, ReviewTitle, RemovedApps and RestoreFailed each take one value. The first
    /// three expect a count, and RestoreFailed puts its value after "Could not restore ".
    /// </summary>
    public const string SelectedCount = "{0} selected";
    public const string RecRemove = "Safe to remove";
    public const string RecOptional = "Your choice";
    public const string RecKeep = "Keep";
    public const string RecProtected = "Protected";
    public const string ProtectedNote =
        "Windows components and frameworks. Removing them breaks Windows features, so they cannot be selected.";
    public const string RemovedByTweaker = "Removed by MITAREL Tweaker";
    public const string Restore = "Restore";
    public const string Restored = "Restored";
    public const string OpenInStore = "Open in Store";
    public const string ReviewTitle = "Remove {0} apps";
    public const string ReviewBody = "These apps are removed for your account. MITAREL Tweaker keeps a record so you can restore them.";
    public const string RemovedApps = "Removed {0} apps";
    public const string RestoreFailed = "Could not restore {0}";
    public const string NoAppsMatch = "No apps match.";

    public const string OptimizeWhileGaming = "Optimize while gaming";
    public const string SessionLog = "Session log";
    /// <summary>
    /// Names the OptimizeWhileGaming option in copied words, so renaming that option means editing
    /// this sentence too.
    /// </summary>
    public const string SessionLogEmpty = "No events yet. Turn on Optimize while gaming and start a game.";
    public const string InEfficiencyMode = "in efficiency mode";
    public const string MemoryMb = "Memory MB";
    public const string WhileGaming = "While gaming";
    public const string Priority = "Priority";

    public const string BenchmarkSubtitle = "A/B tests with PresentMon: measure, change one thing, measure again.";
    public const string NewExperiment = "New experiment";
    public const string CaptureAnalysis = "Capture analysis";
    public const string AnalyzeCapture = "Analyze a capture";
    public const string Experiments = "Experiments";
    public const string NoExperiments = "No experiments yet";
    public const string NoExperimentsDetail =
        "An experiment measures a game scene without a change, then with exactly one change, and tells you whether the difference is real or noise.";
    public const string BackToExperiments = "Experiments";
    public const string NextStep = "Next step";
    /// <summary>
    /// The key combination is literal text. Nothing here ties it to an actual keyboard binding, so
    /// a changed hotkey needs this text changed too.
    /// </summary>
    public const string HotkeyHint = "In the game, Ctrl+Shift+F9 starts the capture after the warm-up.";
    public const string RecordRun = "Record run";
    public const string ImportCsv = "Import CSV";
    public const string ApplyChange = "Apply the change";
    public const string ChangeDone = "Change made";
    public const string RestartDone = "Restart done";
    public const string Evaluate = "Evaluate";
    public const string Keep = "Keep";
    public const string Revert = "Revert";
    public const string FrameTimes = "Frame times";
    public const string RunsPerTest = "Runs";
    public const string Statistics = "Statistics";
    public const string Bottleneck = "Bottleneck";
    public const string GameProcess = "Game process";
    public const string FromLibrary = "From your library";
    public const string ChangeBetween = "Change between the two measurements";
    public const string ManualChangeHint = "What changes? For example: DLSS Quality instead of native resolution";
    public const string RunsPerPhase = "Runs per phase";
    public const string DurationS = "Duration (s)";
    public const string WarmupS = "Warm-up (s)";
    /// <summary>
    /// The advice of 3 to 5 runs of 60 seconds is fixed text. The same numbers are not stored as
    /// values anywhere in this class.
    /// </summary>
    public const string ExperimentAdvice = "3 to 5 runs of 60 seconds, a fixed route or the game's benchmark mode.";
    public const string CreateExperiment = "Create experiment";
    public const string AvgPerRun = "Average FPS per run";
    public const string LowPerRun = "1% low per run";
    public const string Metric = "Metric";
    public const string Before = "Before";
    public const string After = "After";
    /// <summary>
    /// The column caption abbreviates standard deviation as SD in parentheses, with no placeholder.
    /// </summary>
    public const string Spread = "Spread (SD)";
    public const string Verdict = "Verdict";
    public const string Run = "Run";
    public const string Source = "Source";
    public const string BaselineLastRun = "Baseline, last run";
    public const string AfterOrAnalysis = "After change or analysis";
    /// <summary>
    /// FrameTimesHint describes a slowest-frame-per-column drawing rule as text only. It holds no
    /// number for how wide a time slice is.
    /// </summary>
    public const string FrameTimesHint = "Each pixel column shows the slowest frame of its time slice, so short spikes stay visible.";
    public const string MeasureAgain = "Measure again";

    public const string TrimIdle = "Trim idle processes";
    public const string TrimIdleHint =
        "Moves the memory of idle background processes to the standby list. Only offered under high memory pressure.";
    /// <summary>
    /// TrimNotNeeded and TrimNoCandidates are the two explanations for when trimming is not
    /// offered. Both are plain sentences without thresholds or counts.
    /// </summary>
    public const string TrimNotNeeded =
        "Trim idle processes is offered only under high memory pressure. Right now Windows uses free memory as cache, so trimming would only cause page faults.";
    public const string TrimNoCandidates =
        "Memory pressure is high, but no idle background process is large enough to trim. Close programs you do not need.";
    public const string Installed = "installed";
    public const string PhysicalMemory = "Physical memory";
    public const string InUse = "In use";
    public const string AvailableInclCache = "Available, including standby cache";
    public const string Committed = "Committed";
    public const string Compressed = "Compressed";
    public const string HardFaults = "Hard faults per second";
    public const string Trimmable = "Trimmable (idle)";
    public const string WorkingSets = "Working sets";
    public const string Process = "Process";
    public const string ActivityColumn = "Activity";
    public const string Assessment = "Assessment";

    /// <summary>
    /// HistorySubtitle, RestoreSystemStateBody and HistoryEmpty all describe undo in separate
    /// literal wordings, none with placeholders.
    /// </summary>
    public const string HistorySubtitle = "Every change MITAREL Tweaker made, newest first. Each one can be undone.";
    public const string RestoreSystemState = "Restore system state";
    public const string RestoreSystemStateBody = "Every change MITAREL Tweaker made is set back to its original value.";
    public const string RestoreEverything = "Restore everything";
    public const string HistoryEmpty = "No changes yet. Everything MITAREL Tweaker changes appears here with a way back.";
    public const string Journal = "Full journal";
    public const string Today = "Today";
    public const string Yesterday = "Yesterday";
    public const string StillActive = "Active";
    public const string RemovedState = "Removed";
    /// <summary>
    /// Reverted reads "Undone" while StillActive reads "Active". The caption text differs from the
    /// field names, so a lookup by displayed word will not match the identifier.
    /// </summary>
    public const string Reverted = "Undone";

    public const string SettingsGeneral = "General";
    public const string SettingsResearch = "Research";
    public const string ResearchSubtitle =
        "Popular tweaks we checked and do not offer. Kept here with the reason and the sources.";
    public const string RuntimeOptimizer = "Runtime optimizer";
    public const string Measurement = "Measurement";
    public const string Data = "Data";
    public const string About = "About";
    public const string OpenFolder = "Open folder";
    public const string Download = "Download";
    /// <summary>
    /// Holds the same text as Product. The two are independent constants.
    /// </summary>
    public const string ProductFull = "MITAREL Tweaker";
    public const string EulaTitle = "License agreement";
    public const string EulaIntro =
        "Please read the license agreement. MITAREL Tweaker starts after you accept it.";
    public const string EulaVersionFormat = "Version {0}";
    public const string EulaAccept = "Accept";
    public const string EulaDecline = "Decline";
    public const string EulaView = "View";
    /// <summary>
    /// Two arguments. {0} is a version inserted as passed, and {1} carries a custom date format of
    /// abbreviated month, day without a leading zero, and four-digit year. The month abbreviation
    /// follows the formatting culture.
    /// </summary>
    public const string EulaAcceptedFormat = "Version {0}, accepted {1:MMM d, yyyy}";
    public const string EulaMissing = "The license agreement could not be loaded. Reinstall MITAREL Tweaker.";
    public const string VersionFormat = "Version {0}";
    public const string Updates = "Updates";
    public const string UpdateAutoCheck = "Automatically check for updates";
    public const string UpdateAutoCheckDetail =
        "Looks for a new version in the background after MITAREL Tweaker starts. Updates are only downloaded and installed when you choose.";
    public const string UpdateChannel = "Channel";
    public const string UpdateChannelStable = "Stable";
    public const string UpdateChannelBeta = "Beta";
    public const string UpdateCheck = "Check for updates";
    public const string UpdateRestart = "Restart & Update";
    public const string UpdateNotChecked = "Not checked yet";
    public const string UpdateNotInstalled = "Updates work in the installed version";
    public const string UpdateChecking = "Checking…";
    public const string UpdateUpToDate = "Up to date";
    /// <summary>
    /// UpdateAvailableFormat, UpdateReadyFormat, UpdateNoticeAvailableFormat and
    /// UpdateNoticeReadyFormat each take one version value. Two of them use an em dash before the
    /// placeholder.
    /// </summary>
    public const string UpdateAvailableFormat = "Version {0} available";
    /// <summary>
    /// The percent sign is literal, so the value is printed as passed. 64 gives "Downloading… 64%".
    /// The ellipsis is a single character.
    /// </summary>
    public const string UpdateDownloadingFormat = "Downloading… {0}%";
    public const string UpdateReadyFormat = "Update ready — version {0}";
    public const string UpdateUnreachable = "Cannot reach update server";
    public const string UpdateFailed = "Update failed";
    /// <summary>
    /// Uses the same MMM d, HH:mm pattern as OfflineAccessUntilFormat, so it needs a date-and-time
    /// argument at {0}.
    /// </summary>
    public const string UpdateLastCheckedFormat = "Last checked {0:MMM d, HH:mm}";
    public const string UpdateNoticeAvailableFormat = "Update available — {0}";
    public const string UpdateNoticeReadyFormat = "Update ready — {0}";
    public const string DataFolderTitle = "Snapshots, journal, measurements and logs";
    public const string Credits = "Credits";
    /// <summary>
    /// A long credit notice with no placeholders. Any outside name or address in it is plain text
    /// shown as written.
    /// </summary>
    public const string CreditsDetail =
        "Several optimizations, the Store app list and the taskbar progress idea were researched in Chris Titus Tech WinUtil (MIT License, github.com/ChrisTitusTech/winutil) and re-implemented with snapshot-based undo.";

    public const string SetEcoQos = "Background apps in efficiency mode";
    /// <summary>
    /// SetEcoQosDetail describes the same background-program behaviour as
    /// GameBackgroundEfficiencyBody in different words. Both need editing together if that
    /// behaviour is described differently.
    /// </summary>
    public const string SetEcoQosDetail =
        "Launchers, sync clients, updaters and RGB software run with EcoQoS while a game runs: preferably on efficient cores and at lower clocks. Restored when the game ends.";
    public const string SetBrowsers = "Include browsers";
    public const string SetBrowsersDetail =
        "Leave off if you watch streams or videos while playing. Browsers already throttle their own background tabs.";
    public const string SetPriority = "Game priority \"Above normal\"";
    public const string SetPriorityDetail =
        "Experimental. Windows already favours the foreground window; a measurable effect is rare. Realtime priority is never used.";
    public const string SetHighQos = "High performance QoS for the game";
    /// <summary>
    /// SetHighQosDetail and CpuNote both describe the high-performance QoS option, each in its own
    /// literal.
    /// </summary>
    public const string SetHighQosDetail =
        "Experimental. Tells Windows never to throttle the game process, even when it is in the background. Narrower than turning power throttling off for everything; measure it, most games gain nothing.";
    public const string SetOverlays = "Detect overlays in the game process";
    /// <summary>
    /// The last constant in the class, a plain sentence with no placeholder. Like all fields here,
    /// it is a const, so callers in other assemblies keep the old text until they are rebuilt.
    /// </summary>
    public const string SetOverlaysDetail =
        "Reads the game's module list to find overlays and injected DLLs. Anti-cheat systems usually just refuse; turn off to avoid any interaction with protected games.";
}
