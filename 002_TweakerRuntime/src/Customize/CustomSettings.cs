/*
 * Holds a fixed catalog of Windows preference settings, each with a list of options, and turns
 * them into tweak definitions that the tweak engine can inspect. An option sets registry values,
 * creates or removes a registry key, or carries a value for a named system parameter. ForBuild
 * trims options a given OS build cannot use, and Current caches that result for the running
 * machine. ToTweak builds one TweakDefinition per setting and option pair. Detect sends each
 * option through TweakEngine.Detect to find the option the system currently matches.
 * RequiredWindows and BroadcastAreas derive display text and area names from the same data.
 */
using System.Text.Json;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.Runtime.Customize;

/// <summary>
/// Each entry is one of three kinds, chosen in ToTweak in this order: a PresenceKey setting whose
/// options differ only by KeyPresent, a SystemParameter setting whose options carry ParameterValue
/// and no writes, or a plain setting whose options list registry writes. Option order matters,
/// because Detect returns the first option that matches.
/// </summary>
public static class CustomSettings
{
    /// <summary>
    /// Explorer's per-user Advanced key, shared by most taskbar, File Explorer and Start toggles in
    /// the list below.
    /// </summary>
    private const string Adv =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Per-user theme key used by the transparency, theme and accent settings; BroadcastAreas spots
    /// its "Themes\Personalize" part to add the ImmersiveColorSet area.
    /// </summary>
    private const string Personalize =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    // Build numbers of the Windows 11 releases that settings and options
    // depend on.
    private const int Win11 = 22000, Win11_22H2 = 22621, Win11_23H2 = 22631;

    // Drops the options that need a newer build than the given one.
    public static IReadOnlyList<CustomSetting> ForBuild(int build) =>
        All.Select(s => s with
        {
            Options = s.Options.Where(o => !o.MinBuild.HasValue
                                           || build >= o.MinBuild).ToList(),
        }).ToList();

    // Settings for the build this PC runs.
    private static readonly Lazy<IReadOnlyList<CustomSetting>> s_current =
        new(() => ForBuild(Environment.OSVersion.Version.Build));
    /// <summary>
    /// The list is built once, on first read, from Environment.OSVersion's build number, and every
    /// later read returns that same list. Only options are filtered here: a setting whose own
    /// MinBuild is above the build stays in the list, and its MinBuild still reaches ToTweak.
    /// </summary>
    public static IReadOnlyList<CustomSetting> Current => s_current.Value;

    // Taskbar
    public static IReadOnlyList<CustomSetting> All { get; } = new CustomSetting[]
    {
        new()
        {
            // The Off option writes 0 to a policy value under HKLM, and the On option has a null
            // value, which ToTweak turns into a delete. On therefore means the value is gone.
            // BroadcastAreas reports Policy (the key contains \Policies\) and TraySettings (the
            // Taskbar group) for this setting.
            Id = "taskbar.widgets",
            Group = "Taskbar",
            Title = "Widgets",
            MinBuild = Win11,
            Description = "The Widgets board and its taskbar button. Off applies to all users.",
            Options = new SettingOption[]
            {
                new("Off", new[] { Dword("HKLM", @"SOFTWARE\Policies\Microsoft\Dsh",
                    "AllowNewsAndInterests", 0) }, IsWindowsDefault: false),
                new("On", new[] { Dword("HKLM", @"SOFTWARE\Policies\Microsoft\Dsh",
                    "AllowNewsAndInterests", null) }, IsWindowsDefault: true),
            },
            Refresh = SettingRefresh.Explorer,
        },
        new()
        {
            Id = "taskbar.task-view",
            Group = "Taskbar",
            Title = "Task View button",
            Options = Toggle("HKCU", Adv, "ShowTaskViewButton", 0, 1, defaultOn: true),
        },
        new()
        {
            Id = "taskbar.search",
            Group = "Taskbar",
            Title = "Search",
            Control = SettingControl.Segmented,
            Options = new SettingOption[]
            {
                new("Hidden", new[] { Dword("HKCU",
                    @"Software\Microsoft\Windows\CurrentVersion\Search",
                    "SearchboxTaskbarMode", 0) }),
                new("Icon", new[] { Dword("HKCU",
                    @"Software\Microsoft\Windows\CurrentVersion\Search",
                    "SearchboxTaskbarMode", 1) }),
                new("Icon and label", new[] { Dword("HKCU",
                    @"Software\Microsoft\Windows\CurrentVersion\Search",
                    "SearchboxTaskbarMode", 3) }, MinBuild: Win11_23H2),
                new("Box", new[] { Dword("HKCU",
                    @"Software\Microsoft\Windows\CurrentVersion\Search",
                    "SearchboxTaskbarMode", 2) }),
            },
        },
        new()
        {
            Id = "taskbar.alignment",
            Group = "Taskbar",
            Title = "Alignment",
            Control = SettingControl.Segmented,
            MinBuild = Win11,
            Options = new SettingOption[]
            {
                new("Left", new[] { Dword("HKCU", Adv, "TaskbarAl", 0) }),
                new("Center", new[] { Dword("HKCU", Adv, "TaskbarAl", 1) },
                    IsWindowsDefault: true),
            },
        },
        new()
        {
            Id = "taskbar.end-task",
            Group = "Taskbar",
            Title = "End task on right-click",
            MinBuild = Win11_23H2,
            Description = "Adds End task to the taskbar menu of running apps.",
            Options = Toggle("HKCU",
                Adv + @"\TaskbarDeveloperSettings", "TaskbarEndTask", 0, 1, false),
        },

        // File Explorer
        new()
        {
            Id = "explorer.extensions",
            Group = "File Explorer",
            Title = "Show file extensions",
            Options = new SettingOption[]
            {
                new("Off", new[] { Dword("HKCU", Adv, "HideFileExt", 1) },
                    IsWindowsDefault: true),
                new("On", new[] { Dword("HKCU", Adv, "HideFileExt", 0) }),
            },
            Refresh = SettingRefresh.Explorer,
        },
        new()
        {
            Id = "explorer.hidden-files",
            Group = "File Explorer",
            Title = "Show hidden files",
            Options = new SettingOption[]
            {
                new("Off", new[] { Dword("HKCU", Adv, "Hidden", 2) },
                    IsWindowsDefault: true),
                new("On", new[] { Dword("HKCU", Adv, "Hidden", 1) }),
            },
            Refresh = SettingRefresh.Explorer,
        },
        new()
        {
            Id = "explorer.launch-to",
            Group = "File Explorer",
            Title = "Open File Explorer to",
            Control = SettingControl.Dropdown,
            Options = new SettingOption[]
            {
                new("Home", new[] { Dword("HKCU", Adv, "LaunchTo", 2) },
                    IsWindowsDefault: true),
                new("This PC", new[] { Dword("HKCU", Adv, "LaunchTo", 1) }),
                new("Downloads", new[] { Dword("HKCU", Adv, "LaunchTo", 3) },
                    MinBuild: Win11_22H2),
            },
        },

        new()
        {
            Id = "explorer.classic-menu",
            Group = "File Explorer",
            Title = "Classic context menu",
            MinBuild = Win11,
            Description = "Shows the full right-click menu without \"Show more options\".",
            PresenceKey = @"Software\Classes\CLSID\"
                + @"{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32",
            Options = new SettingOption[]
            {
                // Off removes the key.
                new("Off", Array.Empty<SettingWrite>(), IsWindowsDefault: true),
                new("On", Array.Empty<SettingWrite>(), KeyPresent: true),
            },
            Refresh = SettingRefresh.Explorer,
        },
        new()
        {
            Id = "explorer.gallery",
            Group = "File Explorer",
            Title = "Show Gallery",
            MinBuild = Win11_23H2,
            Options = new SettingOption[]
            {
                new("Off", new[] { Dword("HKCU",
                    @"Software\Classes\CLSID\"
                    + @"{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}",
                    "System.IsPinnedToNameSpaceTree", 0) }),
                // Windows' state is the key absent.
                new("On", new[] { Dword("HKCU",
                    @"Software\Classes\CLSID\"
                    + @"{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}",
                    "System.IsPinnedToNameSpaceTree", null) },
                    IsWindowsDefault: true),
            },
            Refresh = SettingRefresh.Explorer,
        },
        new()
        {
            Id = "explorer.home",
            Group = "File Explorer",
            Title = "Show Home",
            MinBuild = Win11_22H2,
            Options = new SettingOption[]
            {
                new("Off", new[] { Dword("HKCU",
                    @"Software\Classes\CLSID\"
                    + @"{f874310e-b6b7-47dc-bc84-b9e6b38f5903}",
                    "System.IsPinnedToNameSpaceTree", 0) }),
                new("On", new[] { Dword("HKCU",
                    @"Software\Classes\CLSID\"
                    + @"{f874310e-b6b7-47dc-bc84-b9e6b38f5903}",
                    "System.IsPinnedToNameSpaceTree", null) },
                    IsWindowsDefault: true),
            },
            Refresh = SettingRefresh.Explorer,
        },

        // Appearance
        new()
        {
            Id = "appearance.animations",
            Group = "Appearance",
            Title = "Window and taskbar animations",
            Options = new SettingOption[]
            {
                new("Off", new SettingWrite[]
                {
                    Sz("HKCU", @"Control Panel\Desktop\WindowMetrics", "MinAnimate", "0"),
                    Dword("HKCU", Adv, "TaskbarAnimations", 0),
                }),
                new("On", new SettingWrite[]
                {
                    Sz("HKCU", @"Control Panel\Desktop\WindowMetrics", "MinAnimate", "1"),
                    Dword("HKCU", Adv, "TaskbarAnimations", 1),
                }, IsWindowsDefault: true),
            },
            // Changing animations isn't visible without signing in again.
            Refresh = SettingRefresh.SignOut,
        },
        new()
        {
            Id = "appearance.transparency",
            Group = "Appearance",
            Title = "Transparency effects",
            Options = Toggle("HKCU", Personalize, "EnableTransparency", 0, 1, true),
        },
        new()
        {
            Id = "appearance.app-theme",
            Group = "Appearance",
            Title = "App theme",
            Control = SettingControl.Segmented,
            Options = new SettingOption[]
            {
                new("Light", new[] { Dword("HKCU", Personalize,
                    "AppsUseLightTheme", 1) }, IsWindowsDefault: true),
                new("Dark", new[] { Dword("HKCU", Personalize,
                    "AppsUseLightTheme", 0) }),
            },
        },
        new()
        {
            Id = "appearance.system-theme",
            Group = "Appearance",
            Title = "Windows theme",
            Control = SettingControl.Segmented,
            Description = "Taskbar, Start and other parts of Windows.",
            Options = new SettingOption[]
            {
                new("Light", new[] { Dword("HKCU", Personalize,
                    "SystemUsesLightTheme", 1) }, IsWindowsDefault: true),
                new("Dark", new[] { Dword("HKCU", Personalize,
                    "SystemUsesLightTheme", 0) }),
            },
        },
        new()
        {
            Id = "appearance.accent-taskbar",
            Group = "Appearance",
            Title = "Accent color on Start and taskbar",
            Description = "Only visible with the dark Windows theme.",
            Options = Toggle("HKCU", Personalize, "ColorPrevalence", 0, 1, false),
        },

        // Start menu
        new()
        {
            Id = "start.web-results",
            Group = "Start and search",
            Title = "Web results in search",
            Description = "Bing results when you search from Start or the taskbar.",
            Options = new SettingOption[]
            {
                new("Off", new[] { Dword("HKCU",
                    @"Software\Policies\Microsoft\Windows\Explorer",
                    "DisableSearchBoxSuggestions", 1) }),
                new("On", new[] { Dword("HKCU",
                    @"Software\Policies\Microsoft\Windows\Explorer",
                    "DisableSearchBoxSuggestions", null) },
                    IsWindowsDefault: true),
            },
            Refresh = SettingRefresh.Explorer,
        },
        new()
        {
            Id = "start.suggestions",
            Group = "Start and search",
            Title = "Tips and app suggestions in Start",
            MinBuild = Win11_22H2,
            Options = Toggle("HKCU", Adv, "Start_IrisRecommendations",
                0, 1, true),
        },
        new()
        {
            Id = "start.recent-files",
            Group = "Start and search",
            Title = "Recent files in Start and File Explorer",
            Options = Toggle("HKCU", Adv, "Start_TrackDocs", 0, 1, true),
            Refresh = SettingRefresh.Explorer,
        },

        // Input. These set mouse acceleration, keyboard timing and the
        // accessibility shortcuts through system parameters.
        new()
        {
            Id = "input.pointer-precision",
            Group = "Input",
            Title = "Enhance pointer precision",
            Description = "Mouse acceleration. Off gives a 1:1 relation "
                + "between hand and cursor movement, which most players "
                + "prefer.",
            SystemParameter = "mouse",
            Options = new SettingOption[]
            {
                new("Off", Array.Empty<SettingWrite>(),
                    ParameterValue: "0,0,0"),
                new("On", Array.Empty<SettingWrite>(),
                    IsWindowsDefault: true, ParameterValue: "1,6,10"),
            },
        },
        new()
        {
            Id = "input.key-repeat-delay",
            Group = "Input",
            Title = "Key repeat delay",
            Description = "How long a key must be held before it starts "
                + "repeating. Affects typing, not the first key press.",
            Control = SettingControl.Segmented,
            SystemParameter = "keyboardDelay",
            Options = new SettingOption[]
            {
                new("250 ms", Array.Empty<SettingWrite>(),
                    ParameterValue: "0"),
                new("500 ms", Array.Empty<SettingWrite>(),
                    IsWindowsDefault: true, ParameterValue: "1"),
                new("750 ms", Array.Empty<SettingWrite>(),
                    ParameterValue: "2"),
                new("1 s", Array.Empty<SettingWrite>(),
                    ParameterValue: "3"),
            },
        },
        new()
        {
            Id = "input.key-repeat-rate",
            Group = "Input",
            Title = "Key repeat rate",
            Description = "How fast a held key repeats. Affects typing, "
                + "not input latency in games.",
            Control = SettingControl.Segmented,
            SystemParameter = "keyboardSpeed",
            Options = new SettingOption[]
            {
                new("Slow", Array.Empty<SettingWrite>(),
                    ParameterValue: "0"),
                new("Medium", Array.Empty<SettingWrite>(),
                    ParameterValue: "15"),
                new("Fast", Array.Empty<SettingWrite>(),
                    IsWindowsDefault: true, ParameterValue: "31"),
            },
        },
        new()
        {
            Id = "input.sticky-keys-shortcut",
            Group = "Input",
            Title = "Sticky Keys shortcut",
            Description = "Pressing Shift five times opens the Sticky Keys "
                + "prompt, also in the middle of a game.",
            SystemParameter = "stickyKeysHotkey",
            Options = SpiToggle(true),
        },
        new()
        {
            Id = "input.filter-keys-shortcut",
            Group = "Input",
            Title = "Filter Keys shortcut",
            Description = "Holding the right Shift key for 8 seconds turns "
                + "on Filter Keys, which ignores brief key presses.",
            SystemParameter = "filterKeysHotkey",
            Options = SpiToggle(true),
        },
        new()
        {
            Id = "input.toggle-keys-shortcut",
            Group = "Input",
            Title = "Toggle Keys shortcut",
            Description = "Holding Num Lock for 5 seconds turns on Toggle "
                + "Keys, which beeps on Caps Lock, Num Lock and Scroll "
                + "Lock.",
            SystemParameter = "toggleKeysHotkey",
            Options = SpiToggle(true),
        },
        new()
        {
            Id = "appearance.menu-delay",
            Group = "Appearance",
            Title = "Menu delay",
            Description = "How long classic submenus wait before opening "
                + "when the pointer rests on them.",
            Control = SettingControl.Segmented,
            SystemParameter = "menuShowDelay",
            Options = new SettingOption[]
            {
                new("100 ms", Array.Empty<SettingWrite>(),
                    ParameterValue: "100"),
                new("200 ms", Array.Empty<SettingWrite>(),
                    ParameterValue: "200"),
                new("400 ms", Array.Empty<SettingWrite>(),
                    IsWindowsDefault: true, ParameterValue: "400"),
            },
        },
    };

    // ---- authoring helpers ----
    private static SettingWrite Dword(string hive, string key, string name,
        int? v) => new(hive, key, name, RegKind.Dword, v);

    /// <summary>
    /// Stores a string value. ToTweak serializes it with JsonSerializer, so "0" becomes a JSON
    /// string, while a Dword's int becomes a JSON number.
    /// </summary>
    private static SettingWrite Sz(string hive, string key, string name,
        string v) => new(hive, key, name, RegKind.Sz, v);

    /// <summary>
    /// Builds a two-option on/off setting that writes the same hive, key and name with either the
    /// off or the on number. The third positional argument marks the Windows default, so exactly
    /// one of the two options is the default. Example: Toggle("HKCU", Adv, "ShowTaskViewButton", 0,
    /// 1, defaultOn: true) yields Off writing 0, On writing 1, and On as the default.
    /// </summary>
    private static IReadOnlyList<SettingOption> Toggle(string hive, string key,
        string name, int off, int on, bool defaultOn) => new SettingOption[]
        {
            new("Off", new[] { Dword(hive, key, name, off) }, !defaultOn),
            new("On", new[] { Dword(hive, key, name, on) }, defaultOn),
        };

    /// <summary>
    /// Used only with settings that set SystemParameter, so ToTweak turns each option into a
    /// SystemParameterAction with Value "0" or "1". As in Toggle, the argument marks which of the
    /// two options is the Windows default.
    /// </summary>
    private static IReadOnlyList<SettingOption> SpiToggle(bool defaultOn) =>
        new SettingOption[]
        {
            // No registry writes of its own; ParameterValue carries the value.
            new("Off", Array.Empty<SettingWrite>(), !defaultOn,
                ParameterValue: "0"),
            new("On", Array.Empty<SettingWrite>(), defaultOn,
                ParameterValue: "1"),
        };

    // ---- tweak bridge ----
    public static TweakDefinition ToTweak(CustomSetting s, SettingOption option) =>
        new()
        {
            Id = s.TweakId,
            Name = $"{s.Title}: {option.Label}",
            Category = TweakCategory.Customize,
            Description = s.Description ?? s.Title,
            Technical = "Customize page setting.",
            Effect = new Effect
            {
                Summary = "Personal preference. No performance effect.",
                Magnitude = EffectMagnitude.None,
            },
            Windows = Math.Max(s.MinBuild ?? 0, option.MinBuild ?? 0) is > 0 and var b
                ? new WindowsRange { MinBuild = b } : null,
            Confidence = Confidence.Verified,
            Actions = s.PresenceKey is not null
                ? new TweakAction[] { new RegistryKeyAction
                    {
                        // PresenceKey is checked first, then SystemParameter, and option.Writes is
                        // used only when both are null. A presence action always targets HKCU. For
                        // the On option (KeyPresent true) it asks for the key to exist with an
                        // empty default value. For Off it asks for the key to be absent. The
                        // Windows range above takes the larger of the setting's and the option's
                        // MinBuild. Example: "Icon and label" under taskbar.search gives max(0,
                        // 22631) = 22631, while an option and setting with no MinBuild give 0 and
                        // a null range.
                        Hive = "HKCU", Key = s.PresenceKey,
                        Present = option.KeyPresent,
                        DefaultValue = option.KeyPresent ? "" : null,
                    } }
                : s.SystemParameter is not null
                    // SPI has no registry face; the value rides in the action.
                    ? new TweakAction[]
                        { new SystemParameterAction
                            { Parameter = s.SystemParameter,
                              Value = option.ParameterValue } }
                    : option.Writes.Select(w => (TweakAction)new RegistryAction
                    {
                        // A null value becomes a delete action with no value, which is how options
                        // like the widget policy's On restore Windows' own state. Any other value
                        // is wrapped as a JsonElement: Dword 1 becomes the number 1 and Sz "1"
                        // becomes the string "1". Each write of the option becomes its own action,
                        // so appearance.animations gives two actions per option.
                        Hive = w.Hive, Key = w.Key, Name = w.Name, Kind = w.Kind,
                        Value = w.Value is null
                            ? null : JsonSerializer.SerializeToElement(w.Value),
                        Delete = w.Value is null,
                    }).ToList(),
            Measurement = "Visible in Windows.",
            Sources = new[]
            {
                new SourceRef { Title = "WinUtil customize preferences",
                    Url = "https://github.com/ChrisTitusTech/"
                        + "winutil/blob/main/config/tweaks.json",
                    Kind = "community" },
            },
        };

    // ---- detect ----
    public static int Detect(CustomSetting s, TweakEngine engine)
    {
        // Options are tried in list order, and the first match wins. The returned index refers to
        // s.Options as passed, so for a setting taken from Current or ForBuild it indexes the
        // filtered list.
        for (int i = 0; i < s.Options.Count; i++)
        {
            // Each option is checked as its own TweakDefinition. The engine compares the system
            // against that option's target values only.
            var option = s.Options[i];
            // Each pass builds a new definition through ToTweak and asks the engine for its
            // status; nothing is cached between options.
            var status = engine.Detect(ToTweak(s, option));
            // An option matches only if it has at least one action and every action is at its
            // target. The Windows-default option also accepts an action whose current value is
            // known not to exist; a null Current does not count. Example: with ShowTaskViewButton
            // absent, Off (0) fails, and On (1) is not at target but is the default with Exists
            // false, so Detect returns 1.
            if (status.Actions.Count > 0 && status.Actions.All(a =>
                    a.AtTarget || (option.IsWindowsDefault
                        && a.Current is { Exists: false })))
                return i;
        }
        // No option matched. For example, SearchboxTaskbarMode holds 3 but the setting came from a
        // build list where "Icon and label" was filtered out, or a value is set that none of the
        // options lists.
        return -1;
    }

    /// <summary>
    /// Maps a build number to a release name by thresholds, highest first. 22631 or above gives
    /// 23H2, 22621 to 22630 gives 22H2, and anything lower, including 0 or 22000, gives plain
    /// Windows 11.
    /// </summary>
    public static string RequiredWindows(int minBuild) =>
        minBuild >= Win11_23H2 ? "Windows 11 version 23H2"
        : minBuild >= Win11_22H2 ? "Windows 11 version 22H2" : "Windows 11";

    /// <summary>
    /// Returns the area names for the setting's registry changes. The result depends only on the
    /// setting's write keys and its Group, never on which option is chosen.
    /// </summary>
    public static IReadOnlyList<string> BroadcastAreas(CustomSetting s)
    {
        // Parameter and presence settings get an empty list. Their options have no writes, so the
        // key checks below would find nothing anyway.
        if (s.SystemParameter is not null || s.PresenceKey is not null) return Array.Empty<string>();
        // Collects keys from every option's writes, repeats included. Only Any is used on the
        // list, so duplicates do not change the result.
        var keys = s.Options.SelectMany(o => o.Writes).Select(w => w.Key).ToList();
        // Areas are added in a fixed order: Policy, then ImmersiveColorSet, then TraySettings.
        // Each name is added at most once.
        var a = new List<string>();
        // Case-insensitive match on a \Policies\ path part. Example: start.web-results writes
        // under Software\Policies\Microsoft\Windows\Explorer, so it gets Policy here and
        // TraySettings from its group below.
        if (keys.Any(k => k.Contains(@"\Policies\", StringComparison.OrdinalIgnoreCase))) a.Add("Policy");
        // Matches any write under the Personalize key. Example: appearance.transparency returns
        // just ImmersiveColorSet, since its group is Appearance.
        if (keys.Any(k => k.Contains(@"Themes\Personalize", StringComparison.OrdinalIgnoreCase))) a.Add("ImmersiveColorSet");
        // Decided by the group string alone, with an exact, case-sensitive comparison, so every
        // Taskbar and Start and search setting with writes gets it, whatever its keys are.
        if (s.Group == "Taskbar" || s.Group == "Start and search") a.Add("TraySettings");
        // Returns an empty list when nothing matched. Example: explorer.extensions writes only
        // under Adv in the File Explorer group.
        return a;
    }
}
