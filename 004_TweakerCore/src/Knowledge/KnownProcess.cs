namespace Tweaker.Core.Knowledge;

/// <summary>One process the knowledge base knows, keyed by its executable name without ".exe".</summary>
/// <param name="Protected">A cleaner or the runtime session must not touch it.</param>
/// <param name="EcoQos">A background app put into efficiency mode while a game runs.</param>
/// <param name="EcoQosOptional">Put into efficiency mode only when the "EcoQoS browsers" option is on.</param>
/// <param name="Note">Advice shown for it, e.g. in the startup list.</param>
public sealed record KnownProcess(string Name, ProcessCategory Category, string? Product = null, bool Protected = false,
    bool EcoQos = false, bool EcoQosOptional = false, string? Note = null);

/// <summary>A module that marks an overlay, capture hook or injector in a game's process.</summary>
/// <param name="Module">The module file name; a '*' matches any run of characters.</param>
/// <param name="Kind">An uppercase tag: OVERLAY, CAPTURE, HOOK or INJECTOR.</param>
public sealed record OverlaySignature(string Module, string Product, string Kind, string Note)
{
    /// <summary>True when the file name of <paramref name="modulePath"/> matches, ignoring case.</summary>
    public bool Matches(string modulePath)
    {
        var file = modulePath[(modulePath.LastIndexOfAny(['\\', '/']) + 1)..];
        var star = Module.IndexOf('*');
        return star < 0
            ? file.Equals(Module, StringComparison.OrdinalIgnoreCase)
            : file.Length >= Module.Length - 1
              && file.StartsWith(Module[..star], StringComparison.OrdinalIgnoreCase)
              && file.EndsWith(Module[(star + 1)..], StringComparison.OrdinalIgnoreCase);
    }
}
