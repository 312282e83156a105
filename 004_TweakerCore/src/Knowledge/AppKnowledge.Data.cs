/*
 * Builds the fixed list of Store packages the class knows, each as a KnownApp holding the package
 * name, a recommendation, a one-line description and, when it has one, a Store id. Three small
 * factories pin the recommendation, so every row reads as its group. The array is a static
 * readonly field, filled once when the type is first used. Only the last row calls the constructor
 * directly, because it alone sets Protected.
 */
namespace Tweaker.Core.Knowledge;

// Store packages the Apps tab groups: Remove (consumer extras, grouped Recommended), Keep (the Store,
// tools and the Xbox pieces games need), Optional (everything in between), and Protected (never
// offered). Store ids are the 12-character product ids a removed app is reinstalled from.
public sealed partial class AppKnowledge
{
    /// <summary>
    /// Remove, Optional and Keep differ only in the AppRecommendation they pass. Each forwards its
    /// arguments positionally to the KnownApp constructor and never sets Protected, so no row made
    /// through them is protected. The store id defaults to null, which is how a row with no
    /// reinstall id is written.
    /// </summary>
    private static KnownApp Remove(string name, string description, string? storeId = null) => new(name, AppRecommendation.Remove, description, storeId);
    private static KnownApp Optional(string name, string description, string? storeId = null) => new(name, AppRecommendation.Optional, description, storeId);
    /// <summary>
    /// Three rows made with Keep pass no store id and so hold null. The protected row at the end of
    /// the array has none either.
    /// </summary>
    private static KnownApp Keep(string name, string description, string? storeId = null) => new(name, AppRecommendation.Keep, description, storeId);

    /// <summary>
    /// Rows are grouped by recommendation in the order Remove, Optional, Keep, then the protected
    /// row. Each package name appears once; a duplicated name would put two rows for one package in
    /// the array. The protected row passes AppRecommendation.Keep and Protected: true explicitly,
    /// so it carries both the Keep value and the flag, which no factory can set.
    /// </summary>
    private static readonly KnownApp[] BuiltInApps =
    [
        Remove("Microsoft.BingNews", "Microsoft Start news feed.", "9WZDNCRFHVFW"),
        Remove("Microsoft.BingWeather", "Weather app; the taskbar widget keeps working without it.", "9WZDNCRFJ3Q2"),
        Remove("Microsoft.MicrosoftSolitaireCollection", "Solitaire games with ads.", "9WZDNCRFHWD2"),
        Remove("Clipchamp.Clipchamp", "Clipchamp video editor.", "9P1J8S7CCWWT"),
        Remove("Microsoft.WindowsFeedbackHub", "Sends feedback to Microsoft.", "9NBLGGH4R32N"),
        Remove("Microsoft.GetHelp", "Get Help support app.", "9PKDZBMV1H3T"),
        Remove("Microsoft.Getstarted", "Tips app.", "9WZDNCRDTBJJ"),
        Remove("Microsoft.MicrosoftOfficeHub", "Microsoft 365 launcher; installed Office apps keep working.", "9WZDNCRD29V9"),
        Remove("Microsoft.People", "People app (contacts).", "9NBLGGH10PG8"),
        Remove("Microsoft.WindowsMaps", "Maps app and its offline maps.", "9WZDNCRDTBVB"),
        Remove("Microsoft.ZuneVideo", "Movies & TV player.", "9WZDNCRFJ3P2"),
        Remove("Microsoft.549981C3F5F10", "Cortana.", "9NFFX4SZZ23L"),
        Remove("Microsoft.MixedReality.Portal", "Mixed Reality Portal for Windows MR headsets.", "9NG1H8B3ZC7M"),
        Remove("Microsoft.Microsoft3DViewer", "3D Viewer.", "9NBLGGH42THS"),
        Remove("Microsoft.SkypeApp", "Skype.", "9WZDNCRFJ364"),
        Remove("Microsoft.PowerAutomateDesktop", "Power Automate desktop flows.", "9NFTCH6J7FHV"),
        Remove("MicrosoftCorporationII.MicrosoftFamily", "Microsoft Family Safety.", "9PDJDJS743XF"),
        Optional("Microsoft.WindowsCommunicationsApps", "Mail and Calendar.", "9WZDNCRFHVQM"),
        Optional("Microsoft.OutlookForWindows", "Outlook (new).", "9NRX63209R7B"),
        Optional("Microsoft.Todos", "Microsoft To Do.", "9NBLGGH5R558"),
        Optional("Microsoft.YourPhone", "Phone Link: messages and calls from a phone.", "9NMPJ99VJBWV"),
        Optional("Microsoft.ZuneMusic", "Media Player for music and video files.", "9WZDNCRFJ3PT"),
        Optional("Microsoft.WindowsSoundRecorder", "Sound Recorder.", "9WZDNCRFHWKN"),
        Optional("Microsoft.WindowsAlarms", "Clock: alarms, timers and focus sessions.", "9WZDNCRFJ3PR"),
        Optional("Microsoft.WindowsCamera", "Camera app.", "9WZDNCRFJBBG"),
        Optional("Microsoft.MicrosoftStickyNotes", "Sticky Notes.", "9NBLGGH4QGHW"),
        Optional("MicrosoftCorporationII.QuickAssist", "Quick Assist remote help.", "9P7BP5VNWKX5"),
        Optional("Microsoft.Copilot", "Copilot app.", "9NHT9RB2F4HD"),
        Optional("Microsoft.DevHome", "Dev Home.", "9N8MHTPHNGVV"),
        Keep("Microsoft.WindowsStore", "Microsoft Store; needed to install and update Store apps and games.", "9WZDNCRFJBMP"),
        Keep("Microsoft.StorePurchaseApp", "Store purchases."),
        Keep("Microsoft.DesktopAppInstaller", "App Installer and winget.", "9NBLGGH4NNS1"),
        Keep("Microsoft.WindowsTerminal", "Windows Terminal.", "9N0DX20HK701"),
        Keep("Microsoft.WindowsCalculator", "Calculator.", "9WZDNCRFHVN5"),
        Keep("Microsoft.Windows.Photos", "Photos; the default image viewer.", "9WZDNCRFJBH4"),
        Keep("Microsoft.WindowsNotepad", "Notepad.", "9MSMLRH6LZF3"),
        Keep("Microsoft.Paint", "Paint.", "9PCFS5B6T72H"),
        Keep("Microsoft.ScreenSketch", "Snipping Tool; screenshots with Win+Shift+S.", "9MZ95KL8MR0L"),
        Keep("Microsoft.GamingApp", "Xbox app; PC Game Pass and Store games.", "9MV0B5HZVK9Z"),
        Keep("Microsoft.GamingServices", "Gaming Services; Store and Game Pass games need it to start.", "9MWPM2CQNLHN"),
        Keep("Microsoft.XboxGamingOverlay", "Xbox Game Bar; Game Mode and X3D cache scheduling rely on it.", "9NZKPSTSNW4P"),
        Keep("Microsoft.XboxIdentityProvider", "Xbox sign-in for games.", "9WZDNCRD1HKW"),
        Keep("Microsoft.Xbox.TCUI", "Xbox in-game dialogs (friends, invites).", "9NKNC0LD5NN6"),
        Keep("Microsoft.XboxGameOverlay", "Xbox game overlay components."),
        Keep("Microsoft.XboxSpeechToTextOverlay", "Xbox chat speech-to-text."),
        new("Microsoft.SecHealthUI", AppRecommendation.Keep, "Windows Security.", Protected: true),
    ];
}
