using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using Tweaker.Core;
using static Tweaker.Core.AppConstants;

namespace Tweaker.Windows;

/// <summary>
/// A specific monitor mode: effective refresh Hz plus what the monitor can do at its best.
/// </summary>
public sealed record DisplayMode(
    string Device,
    string Monitor,
    bool Primary,
    int Width,
    int Height,
    int RefreshHz,
    int MaxRefreshHz)
{
    /// <summary>Running below what the monitor can do.</summary>
    public bool BelowMaximum => MaxRefreshHz > RefreshHz;
}
