/*
 * States of a system scan: running, complete or failed.
 */
namespace Tweaker.App.ViewModels;

public enum ScanState
{
    Running,
    Complete,
    Failed,
}
