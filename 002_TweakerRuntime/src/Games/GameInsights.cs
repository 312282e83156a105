/*
 * Builds read-only summaries of a game's own settings files, with advice that depends on this
 * machine's display and GPU. For checks that the game is installed and then picks one reader by
 * profile. Each reader finds its files through the paths in InsightContext, parses them (XML
 * through XDocument, INI lines through ReadIniValue, key-value text through Vdf) and maps each raw
 * value to an InsightFact with a kind and an optional note. The advice about V-Sync and frame caps
 * comes from VsyncNote and CapNote, which use the context's refresh rate and GPU vendor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Tweaker.Windows;
using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Games;

/// <summary>
/// Read-only summaries of what a supported game's own settings files say, with advice that depends on
/// this machine's display and GPU.
/// </summary>
public static class GameInsights
{
    /// <summary>What the game's settings mean for this machine; empty when this game is not supported.
    /// Nothing is cached across calls, so a setting changed mid-session shows on the next call.</summary>
    public static IReadOnlyList<InsightSection> For(GameStatus status, InsightContext ctx)
    {
        // An entry that is not installed, or has no GameEntry, gives the same empty list as an
        // unsupported profile, so callers need only one empty check.
        if (status.State != GameState.Installed || status.Entry is not { } entry) return [];
        // Only the four exception types in the filter become a "Could not be read" fact; any other
        // exception reaches the caller. Profile is non-null inside the catch because a reader only
        // runs once Profile has matched.
        try
        {
            // IsFiveM is tested before any Id, so a FiveM profile always goes to FiveM whatever
            // its Id is. A null profile or an unknown Id gives an empty list.
            return status.Profile is not { } profile ? []
                : profile.IsFiveM ? FiveM(entry, ctx)
                : profile.Id == "cs2" ? Cs2(ctx)
                : profile.Id == "valorant" ? Valorant(ctx)
                : profile.Id == "gta5-legacy" ? Gta(entry, ctx, enhanced: false)
                : profile.Id == "gta5-enhanced" ? Gta(entry, ctx, enhanced: true)
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or FormatException)
        {
            // A settings file is written while the game holds it, or is something the player edited by
            // hand; the page says what it could be for it, never a stack trace.
            return [new InsightSection(status.Profile.Name, null,
                [new InsightFact("Settings", $"Could not be read: {ex.Message}", InsightKind.Unavailable)])];
        }
    }

    /// <summary>Whether this game has a measured frame latency for the latency panel to show.</summary>
    public static bool CoversLatency(GameProfile profile) => profile.Id is "valorant" or "cs2";

    // ------------------------------------------------------------------ FiveM

    private static List<InsightSection> FiveM(GameEntry entry, InsightContext ctx)
    {
        // ReadIni supplies the saved build and the GTA V path that the facts below use. Both can
        // be null before FiveM's first full run.
        var ini = FiveMInstall.ReadIni(entry.InstallDir);
        // A missing file or key gives null, and Channel shows that as Release.
        var channel = ReadIniValue(Path.Combine(entry.InstallDir, "FiveM.app", "CitizenFX.ini"), "UpdateChannel");
        // The build is formatted with the invariant culture so the number looks the same in every
        // locale. The build fact is Unavailable only while no build is saved. GameProcessName
        // receives the same build, which may be null.
        var facts = new List<InsightFact>
        {
            new("Game build", ini.SavedBuild?.ToString(CultureInfo.InvariantCulture) ?? "Not set yet",
                ini.SavedBuild is null ? InsightKind.Unavailable : InsightKind.Neutral,
                ini.SavedBuild is null ? "FiveM records the build after the first server join."
                    : "The GTA V build FiveM last ran; servers choose it."),
            Channel(channel),
            ini.GtaPath is { } gta
                ? new InsightFact("GTA V installation", $"{gta}  ({EditionName(GameProfiles.EditionOf(gta))})", InsightKind.Neutral)
                : new InsightFact("GTA V installation", "Not set in CitizenFX.ini", InsightKind.Unavailable,
                    "FiveM asks for it on its first start."),
            new("Process TMF optimizes", FiveMInstall.GameProcessName(ini.SavedBuild), InsightKind.Neutral,
                "Priority and CPU settings apply to the game process only. FiveM's launcher, browser and helper "
                + "processes stay as they are."),
        };
        // Count includes both files and subfolders and gives zero when the folder is absent. Zero
        // becomes Good with no note; any other count becomes Advice.
        var mods = Count(Path.Combine(entry.InstallDir, "FiveM.app", "mods"));
        facts.Add(new InsightFact("Client mods", mods == 0 ? "None" : $"{mods} in FiveM.app\\mods",
            mods == 0 ? InsightKind.Good : InsightKind.Advice,
            mods == 0 ? null : "Client mods load on every server. When a server stutters, test once without them."));
        var plugins = Count(Path.Combine(entry.InstallDir, "FiveM.app", "plugins"));
        facts.Add(new InsightFact("Plugins", plugins == 0 ? "None" : $"{plugins} in FiveM.app\\plugins",
            plugins == 0 ? InsightKind.Good : InsightKind.Advice,
            plugins == 0 ? null : "Post-processing plugins such as ReShade or ENB add work to every frame."));
        // FiveM keeps its graphics file under roaming app data, but the file has the GTA V XML
        // shape. GtaGraphics is therefore reused with enhanced false, so DX_Version is read rather
        // than assumed.
        var graphics = Path.Combine(ctx.Paths.RoamingAppData, "CitizenFX", "gta5_settings.xml");
        return
        [
            new InsightSection("FiveM", "FiveM.app\\CitizenFX.ini", facts),
            new InsightSection("FiveM graphics", @"%APPDATA%\CitizenFX\gta5_settings.xml", GtaGraphics(graphics, ctx, enhanced: false, game: "FiveM")),
        ];
    }

    /// <summary>
    /// The value is lowercased before matching, so "Beta" and "beta" both reach the beta arm. Null,
    /// empty and "production" all show as Release. Any other value is shown as written, and the !
    /// is sound because null was matched earlier.
    /// </summary>
    private static InsightFact Channel(string? channel) => channel?.ToLowerInvariant() switch
    {
        null or "" or "production" => new InsightFact("Update channel", "Release", InsightKind.Good),
        "beta" => new InsightFact("Update channel", "Beta", InsightKind.Neutral,
            "Beta gets changes before Release; switch back in FiveM › Settings if a server misbehaves."),
        "canary" => new InsightFact("Update channel", "Latest (unstable)", InsightKind.Advice,
            "FiveM's newest and least tested changes. For stable sessions choose Release in FiveM › Settings › Game."),
        _ => new InsightFact("Update channel", channel!, InsightKind.Neutral),
    };

    // ------------------------------------------------------------------ GTA V

    private static List<InsightSection> Gta(GameEntry entry, InsightContext ctx, bool enhanced)
    {
        // Both editions keep settings.xml under Documents\Rockstar Games; only the Enhanced folder is
        // named differently, and it has been seen under two spellings.
        var folder = Path.Combine(ctx.Paths.Documents, "Rockstar Games");
        // For Enhanced, the two folder spellings are tried in order and the first one holding
        // settings.xml wins. If neither holds it, the path falls back to the first spelling, so
        // GtaGraphics reports the file as not found.
        string file;
        if (!enhanced) file = Path.Combine(folder, "GTA V", "settings.xml");
        else file = new[] { "GTAV Enhanced", "GTA V Enhanced" }.Select(d => Path.Combine(folder, d, "settings.xml"))
                        .FirstOrDefault(File.Exists) ?? Path.Combine(folder, "GTAV Enhanced", "settings.xml");
        // The shown path replaces the Documents folder prefix, matched case-insensitively, with
        // the word "Documents", so the full profile path is not displayed.
        var sections = new List<InsightSection>
        {
            new("GTA V graphics", file.Replace(ctx.Paths.Documents, "Documents", StringComparison.OrdinalIgnoreCase),
                GtaGraphics(file, ctx, enhanced, "GTA V")),
        };
        if (!enhanced)
        {
            // GTA V Legacy's launcher reads extra arguments from this file every start.
            var commandLine = Path.Combine(entry.InstallDir, "commandline.txt");
            // Each line is trimmed, blank lines are dropped and the rest are joined with single
            // spaces. A file with "-a" on one line and "  -b " on the next shows "-a -b". A
            // missing file gives an empty string, shown as None.
            var content = File.Exists(commandLine)
                ? string.Join(" ", File.ReadAllLines(commandLine).Select(l => l.Trim()).Where(l => l.Length > 0))
                : "";
            sections.Add(new InsightSection("Launch arguments", "commandline.txt",
                [new InsightFact("commandline.txt", content.Length == 0 ? "None" : content, InsightKind.Neutral,
                    "GTA V Legacy reads extra launch arguments from this file in its folder. TMF only shows them; "
                    + "the game's own menu covers the same settings.")]));
        }
        // Legacy returns two sections (graphics and launch arguments); Enhanced returns only
        // graphics.
        return sections;
    }

    /// <summary>The graphics settings both GTA editions keep in the same XML shape.</summary>
    internal static List<InsightFact> GtaGraphics(string file, InsightContext ctx, bool enhanced, string game)
    {
        // A missing file gives a single Unavailable fact. A malformed file makes XDocument.Load
        // throw an XmlException, which For catches.
        if (!File.Exists(file))
            return [new InsightFact("Settings file", "Not found", InsightKind.Unavailable,
                $"{game} writes it after the first start. Start the game once, then refresh.")];
        // A document that loads always has a root element, so the ! cannot fail after a successful
        // load.
        var root = XDocument.Load(file).Root!;
        // Int reads the value attribute of root/section/name. A missing element, a missing
        // attribute or a non-integer gives null, which each switch below maps to "Not recorded".
        // For example, <video><VSync value="2"/></video> gives 2.
        int? Int(string section, string name) => int.TryParse(
            root.Element(section)?.Element(name)?.Attribute("value")?.Value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) ? v : null;
        var facts = new List<InsightFact>();
        // Enhanced always reports DirectX 12 without reading DX_Version. Legacy maps 2, 1 and 0 to
        // DirectX 11, 10.1 and 10.
        if (enhanced)
            facts.Add(new InsightFact("Rendering", "DirectX 12", InsightKind.Neutral,
                "The Enhanced edition renders with DirectX 12 only."));
        else facts.Add(Int("graphics", "DX_Version") switch
        {
            2 => new InsightFact("Rendering", "DirectX 11", InsightKind.Good),
            1 => new InsightFact("Rendering", "DirectX 10.1", InsightKind.Advice,
                "DirectX 11 is the fastest and best supported mode on current GPUs (Settings › Graphics › DirectX Version)."),
            0 => new InsightFact("Rendering", "DirectX 10", InsightKind.Advice,
                "DirectX 11 is the fastest and best supported mode on current GPUs (Settings › Graphics › DirectX Version)."),
            _ => new InsightFact("Rendering", "Not recorded", InsightKind.Unavailable),
        });
        // The Windowed codes are 0 for fullscreen, 2 for borderless and 1 for windowed; any other
        // value or a missing one is not recorded.
        facts.Add(Int("video", "Windowed") switch
        {
            0 => new InsightFact("Display mode", "Fullscreen", InsightKind.Good),
            2 => new InsightFact("Display mode", "Windowed borderless", InsightKind.Neutral,
                "On Windows 11 borderless usually behaves like fullscreen. If frame times are uneven, compare with Fullscreen."),
            1 => new InsightFact("Display mode", "Windowed", InsightKind.Advice,
                "Windowed mode can add latency; use Fullscreen or Windowed borderless."),
            _ => new InsightFact("Display mode", "Not recorded", InsightKind.Unavailable),
        });
        // Resolution is added only when both width and height parse. Unlike the other settings,
        // there is no "Not recorded" fact when they are missing.
        if (Int("video", "ScreenWidth") is { } w && Int("video", "ScreenHeight") is { } h)
        {
            // A refresh rate of zero or less, or a missing one, is left out of the shown text and
            // skips the comparison below.
            var hz = Int("video", "RefreshRate");
            var res = hz is > 0 ? $"{w}×{h} @ {hz} Hz" : $"{w}×{h}";
            // The advice fires only when the game's rate is more than 1 Hz below the display's. On
            // a 144 Hz display, 143 counts as matching and 120 gives advice. With no display
            // information the fact stays Neutral.
            facts.Add(hz is > 0 && ctx.Display is { RefreshHz: var display } && hz < display - 1
                ? new InsightFact("Resolution", res, InsightKind.Advice,
                    $"Your display runs at {display} Hz but {game} is set to {hz} Hz. Raise Refresh Rate in Settings › Graphics.")
                : new InsightFact("Resolution", res, InsightKind.Neutral));
        }
        // Both 1 and 2 give Advice with the same note; 2 is labelled Half and 1 is labelled On.
        facts.Add(Int("video", "VSync") switch
        {
            0 => new InsightFact("V-Sync", "Off", InsightKind.Good),
            1 or 2 => new InsightFact("V-Sync", Int("video", "VSync") == 2 ? "Half" : "On", InsightKind.Advice, VsyncNote(ctx)),
            _ => new InsightFact("V-Sync", "Not recorded", InsightKind.Unavailable),
        });
        // MSAA at 4 or above gives Advice. 0 shows Off and 1 to 3 are Good. When the key is
        // missing, no MSAA fact is added.
        if (Int("graphics", "MSAA") is { } msaa)
            facts.Add(msaa >= 4
                ? new InsightFact("MSAA", $"{msaa}×", InsightKind.Advice, "MSAA is one of " + game + "'s most expensive settings. FXAA or 2× costs far less frame time.")
                : new InsightFact("MSAA", msaa == 0 ? "Off" : $"{msaa}×", InsightKind.Good));
        return facts;
    }

    // ------------------------------------------------------------------ Valorant

    private static List<InsightSection> Valorant(InsightContext ctx)
    {
        // Valorant writes this file on its first start.
        var file = Path.Combine(ctx.Paths.LocalAppData, "VALORANT", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
        var facts = new List<InsightFact>();
        // A missing file skips only the facts read from it. The Reflex and frame-cap facts below
        // are added either way because they do not come from the file.
        if (File.Exists(file))
        {
            // Values are compared as raw strings. ReadIniValue returns the first match in any
            // section of the file.
            var mode = ReadIniValue(file, "FullscreenMode");
            facts.Add(mode switch
            {
                "0" => new InsightFact("Display mode", "Fullscreen", InsightKind.Good),
                "1" => new InsightFact("Display mode", "Windowed fullscreen", InsightKind.Neutral,
                    "Fullscreen gives the most consistent input latency; on Windows 11 the difference is usually small."),
                "2" => new InsightFact("Display mode", "Windowed", InsightKind.Advice, "Windowed mode can add latency; use Fullscreen."),
                _ => new InsightFact("Display mode", "Not recorded", InsightKind.Unavailable),
            });
            // Both size keys must exist. Their text is shown as it is, without parsing.
            if (ReadIniValue(file, "ResolutionSizeX") is { } w && ReadIniValue(file, "ResolutionSizeY") is { } h)
                facts.Add(new InsightFact("Resolution", $"{w}×{h}", InsightKind.Neutral));
            // Lowercasing makes "True" and "TRUE" match; any other text or a missing key is not
            // recorded.
            facts.Add(ReadIniValue(file, "bUseVSync")?.ToLowerInvariant() switch
            {
                "false" => new InsightFact("V-Sync", "Off", InsightKind.Good),
                "true" => new InsightFact("V-Sync", "On", InsightKind.Advice, VsyncNote(ctx)),
                _ => new InsightFact("V-Sync", "Not recorded", InsightKind.Unavailable),
            });
        }
        else facts.Add(new InsightFact("Settings file", "Not found", InsightKind.Unavailable,
            "Valorant writes it after the first start."));
        // This fact depends only on the GPU vendor. AMD gets an Anti-Lag note; every other vendor
        // gets no note.
        facts.Add(ctx.Vendor == GpuVendor.Nvidia
            ? new InsightFact("NVIDIA Reflex", "Kept in your Riot account", InsightKind.Advice,
                "TMF cannot read or set it. Recommended: On + Boost (Settings › Video › Graphics Quality › NVIDIA Reflex Low Latency).")
            : new InsightFact("NVIDIA Reflex", "Needs an NVIDIA GPU", InsightKind.Unavailable,
                ctx.Vendor == GpuVendor.Amd ? "Radeon Anti-Lag in AMD Software lowers latency when the GPU is fully loaded." : null));
        // Since the Reflex setting cannot be read here, reflexCaps is true for every NVIDIA GPU,
        // unlike Cs2, which also checks the saved setting.
        facts.Add(new InsightFact("Frame cap", "Kept in your Riot account", InsightKind.Advice,
            CapNote(ctx, reflexCaps: ctx.Vendor == GpuVendor.Nvidia, setting: "Limit FPS Always")));
        return [new InsightSection("Valorant", @"%LOCALAPPDATA%\VALORANT\…\GameUserSettings.ini", facts)];
    }

    // ------------------------------------------------------------------ CS2

    private static List<InsightSection> Cs2(InsightContext ctx)
    {
        // The LIVE config: the most recently used Steam account's.
        var cfg = ctx.Paths.SteamDir is { } steam && Directory.Exists(Path.Combine(steam, "userdata"))
            ? Directory.EnumerateDirectories(Path.Combine(steam, "userdata"))
                .Select(u => Path.Combine(u, "730", "local", "cfg")).Where(d => File.Exists(Path.Combine(d, "cs2_video.txt")))
                .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, "cs2_video.txt"))).FirstOrDefault() : null;
        // cfg is null when the Steam folder is unknown, has no userdata, or no account there has
        // cs2_video.txt. Among accounts that have it, the one with the newest write time is used.
        if (cfg is null)
            return [new InsightSection("Counter-Strike 2", null,
                [new InsightFact("Settings file", "Not found", InsightKind.Unavailable, "CS2 writes cs2_video.txt after the first start.")])];
        // Node may return null, and Setting then yields null for every key, so each fact below falls to
        // its "Not recorded" or "Needs an NVIDIA GPU" arm.
        var video = Vdf.Parse(File.ReadAllText(Path.Combine(cfg, "cs2_video.txt"))).Node("video.cfg");
        // The Reflex arm matches the value together with the vendor, so any non-NVIDIA GPU reaches
        // the last arm whatever the value is. For display mode, fullscreen "1" wins regardless of
        // the border setting. Fullscreen "0" with nowindowborder "1" means fullscreen windowed,
        // and any other "0" means windowed.
        var facts = new List<InsightFact>
        {
            (Setting("r_low_latency"), ctx.Vendor) switch
            {
                ("2", GpuVendor.Nvidia) => new InsightFact("NVIDIA Reflex", "Enabled + Boost", InsightKind.Good),
                ("1", GpuVendor.Nvidia) => new InsightFact("NVIDIA Reflex", "Enabled", InsightKind.Good,
                    "Enabled + Boost also keeps GPU clocks up when the CPU limits."),
                ("0", GpuVendor.Nvidia) => new InsightFact("NVIDIA Reflex", "Disabled", InsightKind.Advice,
                    "Turn it on in Settings › Video › Advanced Video › NVIDIA Reflex Low Latency."),
                (_, GpuVendor.Nvidia) => new InsightFact("NVIDIA Reflex", "Not recorded", InsightKind.Unavailable),
                _ => new InsightFact("NVIDIA Reflex", "Needs an NVIDIA GPU", InsightKind.Unavailable,
                    "Use the game's or the driver's low-latency option for your GPU."),
            },
            (Setting("fullscreen"), Setting("nowindowborder")) switch
            {
                ("1", _) => new InsightFact("Display mode", "Fullscreen", InsightKind.Good),
                ("0", "1") => new InsightFact("Display mode", "Fullscreen windowed", InsightKind.Neutral,
                    "Fullscreen gives the most consistent input latency; on Windows 11 the difference is usually small."),
                ("0", _) => new InsightFact("Display mode", "Windowed", InsightKind.Advice,
                    "Windowed mode can add latency; use Fullscreen."),
                _ => new InsightFact("Display mode", "Not recorded", InsightKind.Unavailable),
            },
            Setting("mat_vsync") switch
            {
                "0" => new InsightFact("V-Sync", "Off", InsightKind.Good),
                "1" => new InsightFact("V-Sync", "On", InsightKind.Advice, VsyncNote(ctx)),
                _ => new InsightFact("V-Sync", "Not recorded", InsightKind.Unavailable),
            },
        };
        // Both values are shown as raw strings and must both be present for the fact to appear.
        if (Setting("defaultres") is { } rw && Setting("defaultresheight") is { } rh)
            facts.Add(new InsightFact("Resolution", $"{rw}×{rh}", InsightKind.Neutral));
        // The cap is a per-account convar.
        var convars = Path.Combine(cfg, "cs2_user_convars_0_slot0.vcfg");
        // fps_max is parsed as a double with the invariant culture and then cast to int, which
        // truncates: "299.5" becomes 299. A missing file, node or key gives null and shows as
        // Default; 0 shows as Unlimited.
        var fpsMax = double.TryParse(
            File.Exists(convars) ? Vdf.Parse(File.ReadAllText(convars)).Node("config")?.Node("convars")?.Get("fps_max") : null,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var fps) ? (int?)fps : null;
        // Here reflexCaps needs both an NVIDIA GPU and r_low_latency set to "1" or "2".
        facts.Add(new InsightFact("Frame cap (fps_max)",
            fpsMax switch { null => "Default", 0 => "Unlimited", _ => $"{fpsMax} FPS" }, InsightKind.Neutral,
            CapNote(ctx, reflexCaps: ctx.Vendor == GpuVendor.Nvidia && Setting("r_low_latency") is "1" or "2", setting: "fps_max")));
        // Three parent steps climb from <account>\730\local\cfg through local and 730 to the
        // account folder.
        var accountDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(cfg)))!;
        var localConfig = Path.Combine(accountDir, "config", "localconfig.vdf");
        // A missing localconfig.vdf or any missing node along the chain gives null, which shows as
        // None like empty options.
        var launch = File.Exists(localConfig) ? Vdf.Parse(File.ReadAllText(localConfig))
            .Node("UserLocalConfigStore")?.Node("Software")?.Node("Valve")?.Node("Steam")?.Node("apps")?.Node("730")?.Get("LaunchOptions") : null;
        // Null when no launch options are set for CS2.
        facts.Add(string.IsNullOrWhiteSpace(launch) ? new InsightFact("Launch options", "None", InsightKind.Good)
            : new InsightFact("Launch options", launch.Trim(), InsightKind.Neutral, LaunchNote(launch)));
        return [new InsightSection("Counter-Strike 2", @"Steam\userdata\…\730\local\cfg", facts)];

        // Setting is a local function, so it can be called above its declaration. Every key is
        // looked up with the "setting." prefix under the video.cfg node.
        string? Setting(string key) => video?.Get("setting." + key);
    }

    private static string LaunchNote(string options)
    {
        // Options are split on spaces with empty entries dropped, and "-high" is matched
        // case-insensitively. For example, "-HIGH +x" gets the extra sentence about process
        // priority.
        const string set = "Set in Steam › Counter-Strike 2 › Properties. TMF only shows them.";
        // "-high" asks Windows for the high priority class, which the runtime optimizer also manages.
        return options.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(o => o.Equals("-high", StringComparison.OrdinalIgnoreCase))
            ? set + " -high raises the process priority, which TMF's runtime optimizer also manages for this game; use one of the two."
            : set;
    }

    // ------------------------------------------------------------------ shared

    private static string VsyncNote(InsightContext ctx) => ctx.Display is { RefreshHz: > 0 } d
        ? $"V-Sync adds input latency. With G-SYNC or FreeSync, turn it off in the game and cap at {FramePacing.VrrCap(d.RefreshHz)} FPS instead."
        : "V-Sync adds input latency. With G-SYNC or FreeSync, turn it off in the game and cap the frame rate slightly below the refresh rate.";

    /// <summary>The cap advice for the current setup, based on FramePacing.VrrCap for the display's
    /// refresh rate; with Reflex on, Reflex caps by itself.</summary>
    private static string CapNote(InsightContext ctx, bool reflexCaps, string setting)
    {
        // When the refresh rate is unknown or zero, a generic note without a number is returned,
        // because VrrCap needs a positive rate.
        if (ctx.Display is not { RefreshHz: > 0 } d)
            return "With variable refresh rate, cap slightly below the refresh rate (" + setting + ").";
        var cap = FramePacing.VrrCap(d.RefreshHz);
        // reflexCaps only chooses the wording. Both texts use the same cap from VrrCap and the
        // caller's setting name.
        return reflexCaps
            ? $"With G-SYNC and Reflex on, Reflex caps at about {cap} FPS by itself; no extra cap is needed. "
              + $"Without Reflex: {setting} {cap}. Without variable refresh rate, leave {setting} high or unlimited."
            : $"With G-SYNC or FreeSync: {setting} {cap}. Without variable refresh rate a cap is optional; one slightly below your usual frame rate gives steadier frame times.";
    }

    /// <summary>
    /// Any edition other than Legacy or Enhanced is shown as "edition unknown".
    /// </summary>
    private static string EditionName(GameEdition edition) => edition switch
    {
        GameEdition.Legacy => "Legacy",
        GameEdition.Enhanced => "Enhanced",
        _ => "edition unknown",
    };

    /// <summary>
    /// Only the folder's direct entries are counted, not those in subfolders, and a missing folder
    /// counts as zero.
    /// </summary>
    private static int Count(string dir) => Directory.Exists(dir) ? Directory.EnumerateFileSystemEntries(dir).Count() : 0;

    /// <summary>A key from an Unreal-style GameUserSettings.ini, or null when the file or key is missing.
    /// Keys can appear in several sections; the first match is returned.</summary>
    internal static string? ReadIniValue(string file, string key)
    {
        // A missing file gives null; an existing file is read line by line, and section headers
        // are ignored.
        if (!File.Exists(file)) return null;
        foreach (var raw in File.ReadLines(file))
        {
            var line = raw.Trim();
            // Requiring i > 0 skips lines with no '=' and lines that start with '='. The key is
            // trimmed and compared case-insensitively, so "  FullscreenMode = 1 " returns "1".
            var i = line.IndexOf('=');
            if (i > 0 && line[..i].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return line[(i + 1)..].Trim();
        }
        // A key with nothing after '=' returns an empty string rather than null; null means the
        // key was not found.
        return null;
    }
}
