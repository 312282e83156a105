/*
 * Lets a page take the results of a finished system scan.
 */
using Tweaker.Runtime.Scanning;

namespace Tweaker.App.ViewModels;

public interface IScanConsumer
{
    void Accept(ScanResult result);
}
