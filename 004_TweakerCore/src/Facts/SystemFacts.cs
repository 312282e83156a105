using System.Globalization;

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

    public bool Has(string key) => _values.ContainsKey(key);

    /// <summary>The value converted to <typeparamref name="T"/> (numbers widen or narrow, text parses);
    /// false when the key is missing, null or not convertible.</summary>
    public bool TryGet<T>(string key, out T value)
    {
        value = default!;
        if (!_values.TryGetValue(key, out var raw) || raw is null) return false;
        if (raw is T typed)
        {
            value = typed;
            return true;
        }
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            value = (T)(target.IsEnum
                ? Enum.Parse(target, raw.ToString()!, ignoreCase: true)
                : Convert.ChangeType(raw, target, CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException or ArgumentException)
        {
            return false;
        }
    }

    public T? Get<T>(string key) => TryGet<T>(key, out var value) ? value : default;
}
