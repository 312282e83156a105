/*
 * Four treatment values; None is zero and so the default.
 */
namespace Tweaker.App.ViewModels;

public enum Treatment
{
    None,
    Throttled,
    Excluded,
    Protected,
}
