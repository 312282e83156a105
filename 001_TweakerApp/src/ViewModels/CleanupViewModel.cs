using Tweaker.Runtime.Scanning;

namespace Tweaker.App.ViewModels;

public interface IScanConsumer
{
    void Accept(ScanResult result);
}

public enum ScanState
{
    Running,
    Complete,
    Failed,
}

/// <summary>
/// None is first, so an unassigned Treatment holds None.
/// </summary>
public enum Treatment
{
    None,
    Throttled,
    Excluded,
    Protected,
}
