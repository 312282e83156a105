namespace Tweaker.Core.Facts;

/// <summary>
/// What is known about this machine, as dotted keys (<c>windows.build</c>, <c>system.isAdmin</c>)
/// compared without case. Each instance is independent and mutable.
/// </summary>
public sealed class SystemFacts
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, object?> All => _values;

    public void Set(string key, object? value) => _values[key] = value;
}
