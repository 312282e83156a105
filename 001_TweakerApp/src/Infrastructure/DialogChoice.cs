/*
 * Three dialog outcomes; Confirm, being zero, is the default value.
 */
namespace Tweaker.App.Infrastructure;

public enum DialogChoice
{
    Confirm,
    Cancel,
    Alternate,
}
