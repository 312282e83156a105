/*
 * Five batch item states; Pending is zero, hence the default.
 */
namespace Tweaker.App.ViewModels;

public enum BatchItemState
{
    Pending,
    Running,
    Done,
    Failed,
    Skipped,
}
