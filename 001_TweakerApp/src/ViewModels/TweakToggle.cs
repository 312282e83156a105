/*
 * Five toggle actions; None is the zero, default value here.
 */
namespace Tweaker.App.ViewModels;

public enum TweakToggle
{
    None,
    Apply,
    Revert,
    TurnOff,
    Restore,
}
