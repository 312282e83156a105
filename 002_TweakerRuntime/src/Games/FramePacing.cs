using Tweaker.Windows;
using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Games;

/// <summary>The frame-pacing lines of a game page.</summary>
public sealed record FramePacingAdvice(string Display, string Cap, string Latency, string? RefreshNote);

/// <summary>Frame cap and latency advice for the display and GPU at hand.</summary>
public static class FramePacing
{
    /// <summary>
    /// The cap that keeps variable refresh engaged: a little under the refresh rate, the same
    /// amount Reflex picks on its own (144 Hz gives 138 FPS).
    /// </summary>
    public static int VrrCap(int refreshHz) => (int)Math.Floor(refreshHz - refreshHz * (double)refreshHz / 3600);

    public static FramePacingAdvice Advise(DisplayMode? display, GpuVendor vendor, bool? nativeReflex)
    {
        if (display is not { RefreshHz: > 0 } d)
            return new("Display not detected",
                "With G-SYNC or FreeSync, cap the frame rate a few FPS below the refresh rate.",
                Latency(vendor, nativeReflex), null);
        var cap = VrrCap(d.RefreshHz);
        var capText = vendor == GpuVendor.Nvidia && nativeReflex == true
            ? $"With G-SYNC and Reflex on, Reflex caps at about {cap} FPS by itself. Without Reflex, cap at {cap} FPS."
            : $"With G-SYNC or FreeSync, cap at {cap} FPS so variable refresh stays engaged. Without it, a cap is optional.";
        var note = d.BelowMaximum
            ? $"Your display runs at {d.RefreshHz} Hz but supports {d.MaxRefreshHz} Hz. Raise it in Windows Settings › Display › Advanced display."
            : null;
        return new($"{d.Width}×{d.Height} @ {d.RefreshHz} Hz", capText, Latency(vendor, nativeReflex), note);
    }

    private static string Latency(GpuVendor vendor, bool? nativeReflex) => (vendor, nativeReflex) switch
    {
        (GpuVendor.Nvidia, true) => "Turn on NVIDIA Reflex (On + Boost) in the game's settings.",
        (GpuVendor.Nvidia, false) => "The game has no Reflex. Set Low Latency Mode to On for it in NVIDIA App › Graphics › Program settings.",
        (GpuVendor.Nvidia, null) => "Use the game's NVIDIA Reflex option if it has one; otherwise Low Latency Mode On in NVIDIA App.",
        (GpuVendor.Amd, _) => "Turn on Radeon Anti-Lag in AMD Software; it lowers latency when the GPU is fully loaded.",
        _ => "Use the game's own low-latency option if it has one.",
    };
}
