namespace Tweaker.Windows.Processes;

/// <summary>A process's EcoQoS (power throttling of execution speed). Names are stored as text and parsed back.</summary>
public enum EcoQosState
{
    /// <summary>Could not be read.</summary>
    Unknown,
    /// <summary>Windows decides (no explicit control).</summary>
    SystemManaged,
    /// <summary>Throttled for efficiency.</summary>
    Eco,
    /// <summary>Explicitly exempt from throttling (high QoS).</summary>
    High,
}
