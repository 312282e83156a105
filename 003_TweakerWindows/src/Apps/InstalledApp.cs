namespace Tweaker.Windows.Apps;

/// <summary>One installed Store (Appx) package of the current user. <see cref="DisplayName"/> falls back to <see cref="Name"/>.</summary>
public sealed record InstalledApp(
    string Name,
    string FullName,
    string DisplayName,
    Version Version,
    string? Publisher,
    string? InstallLocation,
    bool IsFramework,
    bool NonRemovable,
    bool IsSystem);
