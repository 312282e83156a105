/*
 * Reads a process's loaded module list and reports which graphics APIs it uses and which overlay,
 * hook or injector DLLs it loads, matched against the knowledge base. Separately, any supplied
 * process samples in overlay, GPU-vendor or capture categories are named in the report, even when
 * the module list cannot be read. A known overlay match takes precedence over the proxy-DLL check
 * for the same module.
 */
using Tweaker.Core;
using Tweaker.Core.Knowledge;
using Tweaker.Windows.Processes;

namespace Tweaker.Runtime.Games;

public sealed record OverlayHit(string Product, string Kind, string Module, string Note);

public sealed record OverlayReport
{
    public required int Pid { get; init; }
    public required bool Inspectable { get; init; }
    public IReadOnlyList<string> GraphicsApis { get; init; } = [];
    public IReadOnlyList<OverlayHit> Hooks { get; init; } = [];
    public IReadOnlyList<string> RunningOverlayProcesses { get; init; } = [];
}

public sealed class OverlayDetector(KnowledgeBase knowledge)
{
    private static readonly Dictionary<string, string> Apis = new(StringComparer.OrdinalIgnoreCase)
    {
        ["d3d9.dll"] = "Direct3D 9",
        ["d3d11.dll"] = "Direct3D 11",
        ["d3d12.dll"] = "Direct3D 12",
        ["vulkan-1.dll"] = "Vulkan",
        ["opengl32.dll"] = "OpenGL",
    };

    /// <summary>Inspect the process's actual module list. <paramref name="processes"/>, when supplied, is used
    /// to report running overlay products even if we cannot inspect a specific process.</summary>
    public OverlayReport Inspect(int pid, IReadOnlyList<ProcessSample>? processes = null)
    {
        // Product name is preferred over process name, and Distinct collapses several processes of
        // one product into a single entry; null input yields an empty list.
        var running = processes?.Where(p => p.Category
            is ProcessCategory.GameOverlay
            or ProcessCategory.GpuVendor
            or ProcessCategory.CaptureTool)
              .Select(p => p.Product ?? p.Name)
              .Distinct()
              .ToList() ?? [];

        var modules = ProcessControl.GetModules(pid);
        // An unreadable process still returns the running overlay processes, but with Inspectable
        // false and empty API and hook lists.
        if (modules is null)
            return new OverlayReport { Pid = pid, Inspectable = false, RunningOverlayProcesses = running };

        // Modules under these folders count as genuine system copies; the prefix match is
        // case-insensitive and also covers DriverStore subfolders.
        var system = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                         "System32\\DriverStore"),
        };

        var hits = new List<OverlayHit>();
        // SortedSet both deduplicates and orders API names alphabetically, e.g. loading
        // opengl32.dll and d3d11.dll gives Direct3D 11, then OpenGL.
        var apis = new SortedSet<string>();

        foreach (var module in modules)
        {
            var file = Path.GetFileName(module);

            // The lookup uses only the file name, case-insensitively, so D3D11.DLL from any folder
            // counts.
            if (Apis.TryGetValue(file, out var api))
                apis.Add(api);

            // The first matching overlay entry wins; Matches receives the full module path.
            var known = knowledge.Overlays.FirstOrDefault(o => o.Matches(module));
            if (known is not null)
                hits.Add(new OverlayHit(known.Product, known.Kind, module, known.Note));
            else if (knowledge.ProxyDlls.Contains(file)
                     && !system.Any(dir => module.StartsWith(dir, StringComparison.OrdinalIgnoreCase)))
            {
                // A system-proxy DLL that is *not* coming from system32/SysWOW64 is almost
                // always an upscaler/injector dropped into the game folder.
                hits.Add(new OverlayHit("Proxy-DLL / Injector", "INJECTOR", module,
                    "A system DLL is loaded from the game folder (ReShade, mod loader, "
                  + "OptiScaler, DXVK or similar). Fine if intended; if problems occur, start here."));
            }
        }

        return new OverlayReport
        {
            Pid = pid,
            Inspectable = true,
            GraphicsApis = apis.ToList(),
            Hooks = hits.DistinctBy(h => h.Product + h.Module).ToList(),
            RunningOverlayProcesses = running,
        };
    }
}
