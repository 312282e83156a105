using System.Globalization;

namespace Tweaker.App.Infrastructure;

public static class Percent
{
    /// <summary>A 0..1 fraction as a whole percentage, e.g. 0.423 gives "42%".</summary>
    public static string Of(double fraction) =>
        Math.Round(Math.Clamp(fraction, 0, 1) * 100).ToString(CultureInfo.InvariantCulture) + "%";
}
