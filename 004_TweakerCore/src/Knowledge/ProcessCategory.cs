namespace Tweaker.Core.Knowledge;

/// <summary>What a process (or an autostart entry) is, as the knowledge base files it. The name is shown in the UI.</summary>
public enum ProcessCategory
{
    /// <summary>Not in the knowledge base.</summary>
    Unknown,
    /// <summary>Known ordinary user app; the Runtime page shows no category for it.</summary>
    Normal,
    /// <summary>An unlisted process in session 0 (set by the sampler, not by the data).</summary>
    Windows,
    System,
    WindowsComponent,
    Driver,
    Background,
    Antivirus,
    SecurityEssential,
    AntiCheat,
    Browser,
    Game,
    Launcher,
    Voice,
    Streaming,
    CaptureTool,
    GameOverlay,
    GpuVendor,
    CloudConnection,
    UpdateService,
}
