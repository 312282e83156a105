using System.Reflection;

namespace Tweaker.App.Updates;

public static class AppVersion
{
    // From the project's Version, set at build time; never a second hard-coded constant.
    public static string Current { get; } = Read();

    static string Read()
    {
        var info = typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // An informational version like "1.2.3+abc123" becomes "1.2.3".
        if (!string.IsNullOrWhiteSpace(info))
            return info.Split('+')[0];                      // strip the SourceLink commit suffix
        return typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    // The release feed address from the assembly metadata; absent in builds that set none.
    public static string? UpdateSource { get; } = typeof(AppVersion).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "TweakerUpdateUrl")?.Value;
}
