/*
 * Turns memory module data, the GPU's PCI Express link and an optional Resizable BAR fact into
 * display rows with a status and, where useful, advice. A missing input becomes an Unavailable row
 * instead of being skipped.
 */
using Tweaker.Windows.Gpu;
using Tweaker.Windows.Scanning;

namespace Tweaker.Runtime.Hardware;

/// <summary>The platform around the GPU that decides how much of it a game gets: memory and the PCI Express link.</summary>
public static class PlatformFacts
{
    public static IReadOnlyList<HardwareFact> Evaluate(MemoryInfo? memory, PciLink? link, HardwareFact? resizableBar)
    {
        var facts = new List<HardwareFact>();
        if (memory is not { Modules.Count: > 0 } m)
            facts.Add(new("Memory", "Not read yet", HardwareStatus.Unavailable, "Run a system scan to read the memory modules."));
        else
        {
            // Highest rated speed and lowest configured speed across the modules; either is null
            // when no module reports it.
            var rated = m.Modules.Max(x => x.RatedMts);
            var configured = m.Modules.Min(x => x.ConfiguredMts);
            // The below-rated row needs both speeds: 2133 of 3200 MT/s gives an action row.
            // Otherwise the configured speed alone is shown as optimal.
            facts.Add(m.BelowRatedSpeed && rated is { } r && configured is { } c
                ? new("Memory speed", $"{c} MT/s of {r} MT/s rated", HardwareStatus.ActionRecommended,
                    "The memory runs below its rated speed. Enable its XMP or EXPO profile in the BIOS.")
                : configured is { } speed
                    ? new("Memory speed", $"{speed} MT/s", HardwareStatus.AlreadyOptimal)
                    : new("Memory speed", "Not reported", HardwareStatus.Unavailable));
            // The size uses the first module's capacity, so two 16384 MB modules show as 2 × 16
            // GB.
            var size = $"{m.Modules.Count} × {m.Modules[0].CapacityMb / 1024} GB";
            facts.Add(m.Modules.Count == 1
                ? new("Memory modules", size + " (single channel)", HardwareStatus.ActionRecommended,
                    "A second matching module gives dual-channel memory, which helps CPU-limited games.")
                : new("Memory modules", size, HardwareStatus.Supported));
        }

        // A link row needs both the current and the maximum width.
        if (link is not { CurrentWidth: { } width, MaxWidth: { } maxWidth })
            facts.Add(new("PCI Express link", "Not reported", HardwareStatus.Unavailable));
        else
        {
            var now = link.CurrentGen is { } g ? $"PCIe {g}.0 x{width}" : $"x{width}";
            // Fewer lanes is checked first. A lower generation at full width is Supported, not an
            // action, and a null generation makes the comparison false, which shows the link as
            // optimal.
            facts.Add(width < maxWidth
                ? new("PCI Express link", $"{now} of x{maxWidth}", HardwareStatus.ActionRecommended,
                    "The graphics card runs with fewer lanes than it supports. Seat it in the top x16 slot and check the BIOS lane settings.")
                : link.CurrentGen < link.MaxGen
                    ? new("PCI Express link", $"{now} (up to PCIe {link.MaxGen}.0)", HardwareStatus.Supported,
                        "Graphics cards lower the link speed at idle to save power; under load it rises.")
                    : new("PCI Express link", now, HardwareStatus.AlreadyOptimal));
        }

        // The Resizable BAR row is added unchanged when given.
        if (resizableBar is not null) facts.Add(resizableBar);
        return facts;
    }
}
