using Tweaker.Runtime.Memory;

namespace Tweaker.App.ViewModels;

/// <summary>One process as the memory page shows it.</summary>
public sealed record MemoryRow(
    Temperature Temperature,
    string TemperatureText,
    string Name,
    string WorkingSet,
    string Status,
    bool Candidate);
