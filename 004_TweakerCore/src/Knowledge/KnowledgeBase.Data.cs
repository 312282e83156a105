/*
 * Holds three fixed tables: known process names with a category, product label, flags and an
 * optional note; overlay signatures matched by module file name with a kind tag; and a plain list
 * of system library file names. Five factories pin the category and flags each row gets. A row's
 * section, its factory and the invariants below must therefore agree. All three arrays are static
 * readonly and are filled once when the type is first used.
 */
namespace Tweaker.Core.Knowledge;

// The built-in tables. Invariants the callers rely on:
// - the runtime session never touches Antivirus, Browser, Driver, System or Background, so an
//   EcoQos or EcoQosOptional flag only acts outside those categories, and never on a protected
//   entry: browsers the "EcoQoS browsers" option throttles are therefore Normal;
// - game detection rejects every known entry that is neither Game nor Launcher, and skips protected
//   processes, so games are never protected;
// - launchers, voice, streaming and capture apps are shown protected on the Runtime page and have
//   no EcoQos flag.
public sealed partial class KnowledgeBase
{
    /// <summary>
    /// Sys rows are always System and Protected and carry no note. The product label is optional
    /// and stays null for names such as smss or csrss, so a consumer sees no product for them.
    /// </summary>
    private static KnownProcess Sys(string name, string? product = null) => new(name, ProcessCategory.System, product, Protected: true);
    /// <summary>
    /// Shell matches Sys except for the WindowsComponent category. Keeping these names protected is
    /// what keeps explorer, the Start menu hosts and the other shell processes out of game
    /// detection.
    /// </summary>
    private static KnownProcess Shell(string name, string? product = null) => new(name, ProcessCategory.WindowsComponent, product, Protected: true);
    /// <summary>
    /// Of sets neither Protected nor EcoQos, leaving both at the constructor's defaults, so a row's
    /// handling comes from its category alone. That is how Driver and Background rows stay
    /// untouched, since the runtime session excludes those categories, and how Game rows stay
    /// unprotected for detection. Unlike Sys and Shell, Of requires the product and makes the note
    /// optional.
    /// </summary>
    private static KnownProcess Of(ProcessCategory category, string name, string product, string? note = null) => new(name, category, product, Note: note);
    /// <summary>
    /// Eco is the only factory that sets EcoQos, and it requires a note. Every Eco row uses
    /// CloudConnection, UpdateService or Normal, none of them an excluded category, so the flag can
    /// act. An Eco row placed in an excluded category would never be throttled.
    /// </summary>
    private static KnownProcess Eco(ProcessCategory category, string name, string product, string note) => new(name, category, product, EcoQos: true, Note: note);
    /// <summary>
    /// Guard adds Protected to a category the caller chooses and requires a note. Here it is used
    /// only for Antivirus and AntiCheat rows, so those names are protected. The Antivirus rows also
    /// fall outside the runtime session entirely.
    /// </summary>
    private static KnownProcess Guard(ProcessCategory category, string name, string product, string note) => new(name, category, product, Protected: true, Note: note);

    /// <summary>
    /// Each note constant is shared by every row of its kind, so editing one changes the text shown
    /// for all of those rows at once.
    /// </summary>
    private const string CloudNote = "Syncs files in the background. Can start later or on demand; files stay where they are.";
    /// <summary>
    /// CloudNote and UpdateNote go only to Eco rows, so their text always sits beside an EcoQos
    /// flag.
    /// </summary>
    private const string UpdateNote = "Checks for updates. The program also updates itself when it is opened.";
    /// <summary>
    /// AntiCheatNote goes only to Guard rows, so its advice to leave the process as installed
    /// matches the Protected flag those rows carry.
    /// </summary>
    private const string AntiCheatNote = "Required by games that use this anti-cheat. Keep it as installed.";
    /// <summary>
    /// AvNote promises that these processes are never throttled or changed. That holds because
    /// every Antivirus row is a Guard row in a category the runtime session never touches, so a new
    /// antivirus name must also use Guard with ProcessCategory.Antivirus.
    /// </summary>
    private const string AvNote = "Security software. Never throttled or changed.";

    /// <summary>
    /// Process names are written without the .exe extension and may contain spaces or dots, so each
    /// one is a whole name, not a pattern. Each name appears once; a second row for the same name
    /// would give two rows for one process. The browser rows call the constructor directly because
    /// no factory sets EcoQosOptional. They are Normal, so the option can reach them, while the
    /// msedgewebview2 row is Browser and is therefore excluded. The Background and Driver rows
    /// carry no flag because the runtime session skips those categories anyway.
    /// </summary>
    private static readonly KnownProcess[] BuiltInProcesses =
    [
        // Special names without an image file, and the core of Windows
        Sys("Idle", "System Idle Process"), Sys("System", "Windows kernel"), Sys("Registry", "Windows registry"),
        Sys("memcompression", "Memory Compression"), Sys("smss"), Sys("csrss"), Sys("wininit"), Sys("services"),
        Sys("lsass"), Sys("LsaIso"), Sys("winlogon"), Sys("svchost", "Service Host"), Sys("dwm", "Desktop Window Manager"),
        Sys("fontdrvhost"), Sys("audiodg", "Windows Audio"), Sys("spoolsv", "Print Spooler"), Sys("WmiPrvSE"),
        Sys("SearchIndexer", "Windows Search"), Sys("WUDFHost"), Sys("dasHost"), Sys("SgrmBroker"), Sys("vmmem"),
        Sys("vmcompute"), Sys("TrustedInstaller", "Windows Modules Installer"), Sys("TiWorker", "Windows Modules Installer"),
        // The user's shell: protected, never a game
        Shell("explorer", "Windows Explorer"), Shell("sihost"), Shell("ctfmon", "Text input"), Shell("taskhostw"),
        Shell("RuntimeBroker"), Shell("dllhost"), Shell("conhost"), Shell("ApplicationFrameHost"),
        Shell("StartMenuExperienceHost", "Start menu"), Shell("ShellExperienceHost"), Shell("SearchHost", "Windows Search"),
        Shell("TextInputHost", "Text input"), Shell("LockApp"), Shell("SystemSettings", "Settings"), Shell("smartscreen"),
        Shell("backgroundTaskHost"), Shell("ShellHost"), Shell("SecurityHealthService", "Windows Security"),
        // Security: kept on at startup, never throttled
        new("SecurityHealthSystray", ProcessCategory.SecurityEssential, "Windows Security", Protected: true,
            Note: "The Windows Security tray icon; it reports problems with the antivirus and the firewall."),
        Guard(ProcessCategory.Antivirus, "MsMpEng", "Microsoft Defender", AvNote),
        Guard(ProcessCategory.Antivirus, "MpDefenderCoreService", "Microsoft Defender", AvNote),
        Guard(ProcessCategory.Antivirus, "NisSrv", "Microsoft Defender", AvNote),
        Guard(ProcessCategory.Antivirus, "avp", "Kaspersky", AvNote), Guard(ProcessCategory.Antivirus, "avpui", "Kaspersky", AvNote),
        Guard(ProcessCategory.Antivirus, "AvastSvc", "Avast", AvNote), Guard(ProcessCategory.Antivirus, "AvastUI", "Avast", AvNote),
        Guard(ProcessCategory.Antivirus, "ekrn", "ESET", AvNote), Guard(ProcessCategory.Antivirus, "egui", "ESET", AvNote),
        Guard(ProcessCategory.Antivirus, "bdagent", "Bitdefender", AvNote),
        Guard(ProcessCategory.Antivirus, "MBAMService", "Malwarebytes", AvNote), Guard(ProcessCategory.Antivirus, "mbamtray", "Malwarebytes", AvNote),
        Guard(ProcessCategory.AntiCheat, "EasyAntiCheat", "Easy Anti-Cheat", AntiCheatNote),
        Guard(ProcessCategory.AntiCheat, "EasyAntiCheat_EOS", "Easy Anti-Cheat", AntiCheatNote),
        Guard(ProcessCategory.AntiCheat, "BEService", "BattlEye", AntiCheatNote),
        Guard(ProcessCategory.AntiCheat, "BEService_x64", "BattlEye", AntiCheatNote),
        Guard(ProcessCategory.AntiCheat, "vgc", "Riot Vanguard", AntiCheatNote),
        Guard(ProcessCategory.AntiCheat, "vgtray", "Riot Vanguard", AntiCheatNote),
        Guard(ProcessCategory.AntiCheat, "FACEIT", "FACEIT Anti-Cheat", AntiCheatNote),
        Guard(ProcessCategory.AntiCheat, "faceitservice", "FACEIT Anti-Cheat", AntiCheatNote),
        // Drivers' user-mode helpers: never throttled
        Of(ProcessCategory.Driver, "NVDisplay.Container", "NVIDIA display driver"),
        Of(ProcessCategory.Driver, "nvcontainer", "NVIDIA container"),
        Of(ProcessCategory.Driver, "atiesrxx", "AMD display driver"), Of(ProcessCategory.Driver, "atieclxx", "AMD display driver"),
        Of(ProcessCategory.Driver, "amdfendrsr", "AMD crash defender"),
        Of(ProcessCategory.Driver, "igfxEM", "Intel graphics"), Of(ProcessCategory.Driver, "IntelCpHDCPSvc", "Intel graphics"),
        Of(ProcessCategory.Driver, "RtkAudUService64", "Realtek audio", "Realtek audio service; jack detection and the audio console need it."),
        // Input device software: throttling it can delay macros and lighting, so it is left alone
        Of(ProcessCategory.Background, "lghub", "Logitech G HUB"), Of(ProcessCategory.Background, "lghub_agent", "Logitech G HUB"),
        Of(ProcessCategory.Background, "iCUE", "Corsair iCUE"), Of(ProcessCategory.Background, "RazerCentralService", "Razer Synapse"),
        Of(ProcessCategory.Background, "SteelSeriesGG", "SteelSeries GG"),
        // WebView2 hosts belong to other apps (launchers included), so they are never throttled
        Of(ProcessCategory.Browser, "msedgewebview2", "Microsoft Edge WebView2"),
        // Browsers, throttled only with the "EcoQoS browsers" option
        new("chrome", ProcessCategory.Normal, "Google Chrome", EcoQosOptional: true),
        new("msedge", ProcessCategory.Normal, "Microsoft Edge", EcoQosOptional: true),
        new("firefox", ProcessCategory.Normal, "Firefox", EcoQosOptional: true),
        new("brave", ProcessCategory.Normal, "Brave", EcoQosOptional: true),
        new("opera", ProcessCategory.Normal, "Opera", EcoQosOptional: true),
        new("vivaldi", ProcessCategory.Normal, "Vivaldi", EcoQosOptional: true),
        // Background apps put into efficiency mode while a game runs
        Eco(ProcessCategory.CloudConnection, "OneDrive", "Microsoft OneDrive", CloudNote),
        Eco(ProcessCategory.CloudConnection, "Dropbox", "Dropbox", CloudNote),
        Eco(ProcessCategory.CloudConnection, "GoogleDriveFS", "Google Drive", CloudNote),
        Eco(ProcessCategory.CloudConnection, "Creative Cloud", "Adobe Creative Cloud", CloudNote),
        Eco(ProcessCategory.CloudConnection, "iCloudDrive", "iCloud", CloudNote),
        Eco(ProcessCategory.CloudConnection, "MEGAsync", "MEGA", CloudNote),
        Eco(ProcessCategory.UpdateService, "GoogleUpdate", "Google Update", UpdateNote),
        Eco(ProcessCategory.UpdateService, "MicrosoftEdgeUpdate", "Microsoft Edge Update", UpdateNote),
        Eco(ProcessCategory.UpdateService, "AdobeARM", "Adobe Updater", UpdateNote),
        Eco(ProcessCategory.UpdateService, "jusched", "Java Update", UpdateNote),
        Eco(ProcessCategory.UpdateService, "BraveUpdate", "Brave Update", UpdateNote),
        Eco(ProcessCategory.Normal, "Spotify", "Spotify", "Music player. Starting it with Windows is a convenience only."),
        Eco(ProcessCategory.Normal, "ms-teams", "Microsoft Teams", "Chat app. Starting it with Windows is a convenience only."),
        Eco(ProcessCategory.Normal, "Teams", "Microsoft Teams (classic)", "Chat app. Starting it with Windows is a convenience only."),
        Eco(ProcessCategory.Normal, "slack", "Slack", "Chat app. Starting it with Windows is a convenience only."),
        Eco(ProcessCategory.Normal, "Telegram", "Telegram", "Chat app. Starting it with Windows is a convenience only."),
        Eco(ProcessCategory.Normal, "WhatsApp", "WhatsApp", "Chat app. Starting it with Windows is a convenience only."),
        // Launchers, voice, streaming and capture: shown protected, never throttled
        Of(ProcessCategory.Launcher, "steam", "Steam"), Of(ProcessCategory.Launcher, "steamwebhelper", "Steam"),
        Of(ProcessCategory.Launcher, "EpicGamesLauncher", "Epic Games Launcher"), Of(ProcessCategory.Launcher, "EpicWebHelper", "Epic Games Launcher"),
        Of(ProcessCategory.Launcher, "Battle.net", "Battle.net"), Of(ProcessCategory.Launcher, "EADesktop", "EA app"),
        Of(ProcessCategory.Launcher, "EABackgroundService", "EA app"), Of(ProcessCategory.Launcher, "upc", "Ubisoft Connect"),
        Of(ProcessCategory.Launcher, "UbisoftConnect", "Ubisoft Connect"), Of(ProcessCategory.Launcher, "GalaxyClient", "GOG Galaxy"),
        Of(ProcessCategory.Launcher, "RiotClientServices", "Riot Client"), Of(ProcessCategory.Launcher, "RiotClientUx", "Riot Client"),
        Of(ProcessCategory.Launcher, "XboxPcApp", "Xbox app"),
        Of(ProcessCategory.Voice, "Discord", "Discord"), Of(ProcessCategory.Voice, "DiscordPTB", "Discord"),
        Of(ProcessCategory.Voice, "DiscordCanary", "Discord"), Of(ProcessCategory.Voice, "ts3client_win64", "TeamSpeak 3"),
        Of(ProcessCategory.Voice, "TeamSpeak", "TeamSpeak"), Of(ProcessCategory.Voice, "mumble", "Mumble"),
        Of(ProcessCategory.Streaming, "obs64", "OBS Studio"), Of(ProcessCategory.Streaming, "Streamlabs OBS", "Streamlabs"),
        Of(ProcessCategory.Streaming, "Streamlabs Desktop", "Streamlabs"), Of(ProcessCategory.Streaming, "XSplit.Core", "XSplit"),
        Of(ProcessCategory.CaptureTool, "ShareX", "ShareX"), Of(ProcessCategory.CaptureTool, "Medal", "Medal"),
        Of(ProcessCategory.CaptureTool, "MedalEncoder", "Medal"), Of(ProcessCategory.CaptureTool, "bdcam", "Bandicam"),
        // Overlays and GPU vendor tools, reported as running beside a game
        Of(ProcessCategory.GameOverlay, "Overwolf", "Overwolf"), Of(ProcessCategory.GameOverlay, "OverwolfBrowser", "Overwolf"),
        Of(ProcessCategory.GameOverlay, "RTSS", "RivaTuner Statistics Server"), Of(ProcessCategory.GameOverlay, "MSIAfterburner", "MSI Afterburner"),
        Of(ProcessCategory.GameOverlay, "GameBar", "Xbox Game Bar"), Of(ProcessCategory.GameOverlay, "GameBarFTServer", "Xbox Game Bar"),
        Of(ProcessCategory.GpuVendor, "NVIDIA app", "NVIDIA app"), Of(ProcessCategory.GpuVendor, "NVIDIA Overlay", "NVIDIA overlay"),
        Of(ProcessCategory.GpuVendor, "NVIDIA Share", "GeForce Experience overlay"), Of(ProcessCategory.GpuVendor, "nvsphelper64", "NVIDIA ShadowPlay"),
        Of(ProcessCategory.GpuVendor, "RadeonSoftware", "AMD Software: Adrenalin"), Of(ProcessCategory.GpuVendor, "AMDRSServ", "AMD Software: Adrenalin"),
        Of(ProcessCategory.GpuVendor, "amdow", "AMD Software overlay"),
        // Well-known game executables
        Of(ProcessCategory.Game, "cs2", "Counter-Strike 2"), Of(ProcessCategory.Game, "dota2", "Dota 2"),
        Of(ProcessCategory.Game, "FortniteClient-Win64-Shipping", "Fortnite"), Of(ProcessCategory.Game, "VALORANT-Win64-Shipping", "VALORANT"),
        Of(ProcessCategory.Game, "r5apex", "Apex Legends"), Of(ProcessCategory.Game, "r5apex_dx12", "Apex Legends"),
        Of(ProcessCategory.Game, "League of Legends", "League of Legends"), Of(ProcessCategory.Game, "Overwatch", "Overwatch 2"),
        Of(ProcessCategory.Game, "RocketLeague", "Rocket League"), Of(ProcessCategory.Game, "TslGame", "PUBG: Battlegrounds"),
        Of(ProcessCategory.Game, "eldenring", "Elden Ring"), Of(ProcessCategory.Game, "GTA5", "Grand Theft Auto V"),
        Of(ProcessCategory.Game, "RainbowSix", "Rainbow Six Siege"), Of(ProcessCategory.Game, "Minecraft.Windows", "Minecraft"),
    ];

    /// <summary>
    /// Each signature holds a module file name, a display name, a kind written as a plain string
    /// (OVERLAY, CAPTURE or HOOK) and a note. The 64-bit and 32-bit builds of a module are separate
    /// rows with the same display name and note, so either build is recognised and reported alike.
    /// The ow-graphics row is the only one with an asterisk; every other row is an exact file name.
    /// Because kinds are strings, a new row must spell one of the three exactly to match the
    /// existing rows.
    /// </summary>
    private static readonly OverlaySignature[] BuiltInOverlays =
    [
        new("GameOverlayRenderer64.dll", "Steam overlay", "OVERLAY", "Steam's in-game overlay. Can be turned off per game in Steam."),
        new("GameOverlayRenderer.dll", "Steam overlay", "OVERLAY", "Steam's in-game overlay. Can be turned off per game in Steam."),
        new("DiscordHook64.dll", "Discord overlay", "OVERLAY", "Discord's in-game overlay. Can be turned off in Discord's settings."),
        new("DiscordHook.dll", "Discord overlay", "OVERLAY", "Discord's in-game overlay. Can be turned off in Discord's settings."),
        new("nvspcap64.dll", "NVIDIA capture", "CAPTURE", "NVIDIA's capture (Instant Replay, recording). Instant Replay records all the time."),
        new("nvspcap.dll", "NVIDIA capture", "CAPTURE", "NVIDIA's capture (Instant Replay, recording). Instant Replay records all the time."),
        new("NvCamera64.dll", "NVIDIA game filters", "HOOK", "NVIDIA's photo mode and game filters. Filters cost frame rate while active."),
        new("RTSSHooks64.dll", "RivaTuner Statistics Server", "OVERLAY", "On-screen display and frame limiter. A frame limit set here caps the game."),
        new("RTSSHooks.dll", "RivaTuner Statistics Server", "OVERLAY", "On-screen display and frame limiter. A frame limit set here caps the game."),
        new("ow-graphics-*.dll", "Overwolf", "OVERLAY", "Overwolf's in-game overlay for its apps."),
        new("EOSOVH-Win64-Shipping.dll", "Epic overlay", "OVERLAY", "The Epic Online Services overlay (friends, achievements)."),
        new("IGO64.dll", "EA overlay", "OVERLAY", "The EA app's in-game overlay. Can be turned off in the EA app."),
        new("graphics-hook64.dll", "OBS game capture", "CAPTURE", "OBS is capturing this game. Expected while recording or streaming."),
        new("graphics-hook32.dll", "OBS game capture", "CAPTURE", "OBS is capturing this game. Expected while recording or streaming."),
        new("ReShade64.dll", "ReShade", "HOOK", "Post-processing injector. Its effects cost frame rate."),
        new("ReShade32.dll", "ReShade", "HOOK", "Post-processing injector. Its effects cost frame rate."),
        new("SpecialK64.dll", "Special K", "HOOK", "Game modding framework that hooks the renderer."),
    ];

    /// <summary>
    /// These are file names only, lowercase and with the .dll extension, unlike the process table,
    /// which omits .exe. They name standard Windows system libraries for Direct3D, DirectDraw,
    /// DirectInput, XInput, multimedia, sound, HTTP and version information. Adding one needs only
    /// another string, with no category or note to keep in step.
    /// </summary>
    private static readonly string[] BuiltInProxyDlls =
    [
        "dxgi.dll", "d3d8.dll", "d3d9.dll", "d3d10.dll", "d3d11.dll", "d3d12.dll", "ddraw.dll", "dinput8.dll",
        "version.dll", "winmm.dll", "opengl32.dll", "xinput1_3.dll", "xinput1_4.dll", "xinput9_1_0.dll",
        "dsound.dll", "winhttp.dll",
    ];
}
