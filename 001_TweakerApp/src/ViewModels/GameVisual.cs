using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tweaker.Runtime.Games;
namespace Tweaker.App.ViewModels;

/// <summary>
/// Visual identity for a game, resolved once from its profile and reused by every card — the accent brush and
/// accent wash, the wordmark caption, and the artwork/icon. Known profiles match by id; anything else falls
/// through to a default accent and the initials mark. The brushes are frozen on build — it's shared by value.
/// </summary>
public sealed class GameVisual
{
    private GameVisual(Color accent, string wordmark, ImageSource? icon, ImageSource? artwork)
    {
        Accent = Frozen(new SolidColorBrush(accent));
        // The wash runs diagonally from alpha 140 of 255 (about 55% opacity) at the top-left to
        // alpha 0 at the bottom-right. For (255, 70, 85) that is ARGB (140, 255, 70, 85) fading to
        // (0, 255, 70, 85).
        var wash = new LinearGradientBrush(Color.FromArgb(140, accent.R, accent.G, accent.B), Color.FromArgb(0, accent.R, accent.G, accent.B), new Point(0, 0), new Point(1, 1));
        Wash = Frozen(wash);
        Wordmark = wordmark;
        Icon = icon;
        Artwork = artwork;
    }

    /// <summary>The accent strip / rail highlight.</summary>
    public Brush Accent { get; }

    /// <summary>The diagonal accent wash, fading from translucent accent to fully transparent.</summary>
    public Brush Wash { get; }

    /// <summary>The caption above the hero title.</summary>
    public string Wordmark { get; }

    /// <summary>
    /// The game's icon for cards and the rail: the <b>executable's own icon</b>. A custom app whose
    /// executable yields none gets the Tweaker MITAREL mark instead.
    /// </summary>
    public ImageSource? Icon { get; }
    /// <summary>Whether an <see cref="Icon"/> resolved.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>
    /// The game artwork for the stage, loaded from the bundled `Assets/Games/&lt;id&gt;.png`.
    /// `null` when it isn't bundled (or for a user-added game).
    /// </summary>
    public ImageSource? Artwork { get; }
    /// <summary>Whether artwork is present.</summary>
    public bool HasArtwork => Artwork is not null;

    public static GameVisual For(GameProfile profile, string executable)
    {
        var icon = Tweaker.App.Infrastructure.ExeIcon.Load(executable, 256);
        // Both FiveM ids share one accent. The two GTA V ids share a caption but have different
        // accents.
        var (accent, wordmark) = profile.Id switch
        {
            "fivem-legacy" or "fivem-enhanced" => (Color.FromRgb(242, 117, 43), "FiveM"),
            "gta5-legacy" => (Color.FromRgb(63, 174, 106), "GTA V"),
            "gta5-enhanced" => (Color.FromRgb(111, 134, 255), "GTA V"),
            "valorant" => (Color.FromRgb(255, 70, 85), "VALORANT"),
            "cs2" => (Color.FromRgb(233, 169, 58), "CS2"),
            _ => (Color.FromRgb(61, 184, 255), Initials(profile.Name)),
        };
        // The brand mark is used only for custom profiles. A known profile whose exe has no icon
        // keeps a null Icon, and HasIcon is false.
        if (profile.IsCustom && icon is null) icon = MitarelMark; // no exe icon → the MITAREL mark
        // Custom profiles never get artwork, because their id has no bundled PNG.
        return new GameVisual(accent, wordmark, icon, profile.IsCustom ? null : Load($"pack://application:,,,/Assets/Games/{profile.Id}.png"));
    }

    private static string Initials(string name)
    {
        // With RemoveEmptyEntries every word has at least one character, so w[0] cannot go out of
        // range.
        var words = name.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
        // Multi-word names give up to three initials, so "Rocket League Pro Edition" becomes
        // "RLP". A single word keeps its first four characters, so "Minecraft" becomes "MINE". An
        // empty name yields an empty caption.
        if (words.Length > 1) return string.Concat(words.Take(3).Select(w => char.ToUpperInvariant(w[0])));
        return name.Length > 0 ? name[..Math.Min(4, name.Length)].ToUpperInvariant() : "";
    }

    // The MITAREL mark ships in the bundle (Assets/Branding). It fills a custom game's icon slot only when the
    // user's exe has none.
    private static readonly ImageSource? MitarelMark = Load("pack://application:,,,/Assets/Branding/mitarel-logo.png");

    // Graceful if the resource isn't there — the screen just runs without art.
    private static ImageSource? Load(string uri)
    {
        try
        {
            // Checking the resource stream first turns a missing pack resource into null without
            // going through the exception path.
            if (Application.GetResourceStream(new(uri)) is not { } resource) return null;
            resource.Stream.Dispose();
            var img = new BitmapImage();
            // OnLoad reads the whole image during EndInit, so the bitmap does not depend on the
            // stream afterwards and can be frozen.
            img.BeginInit(); img.UriSource = new(uri); img.CacheOption = BitmapCacheOption.OnLoad; img.EndInit();
            img.Freeze();
            return img;
        }
        // A pack:// URI miss or an unreadable payload — the card just runs without art. Only data and I/O failures
        // degrade this way; other faults propagate.
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Freezing makes a brush read-only and usable from any thread, so one instance can be shared
    /// across every card.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }
}
