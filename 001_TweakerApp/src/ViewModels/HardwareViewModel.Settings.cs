/*
 * Rebuilds the page's GPU setting groups and presets from the current provider, linking each child
 * setting to its parent item, and shows the last recorded tuning change.
 */
using System.Globalization;
using System.Windows.Input;
using Tweaker.Runtime.Hardware;

namespace Tweaker.App.ViewModels;

public sealed partial class HardwareViewModel
{
    /// <summary>
    /// Reads the driver settings again and rebuilds the groups and presets, with each child setting linked to its
    /// parent toggle, and names the last recorded change.
    /// </summary>
    private async Task ReloadSettingsAsync()
    {
        // Without a provider, nothing is cleared or rebuilt.
        if (_provider is not { } p) return;
        IReadOnlyList<GpuSetting> settings;
        try
        {
            // Settings are read only from a ready provider and on a worker thread; a tuning error
            // becomes the page message and an empty list.
            settings = p.State == ProviderState.Ready ? await Task.Run(p.ReadSettings) : [];
        }
        catch (GpuTuningException ex)
        {
            Message = ex.Message;
            settings = [];
        }

        Groups.Clear();
        var items = new Dictionary<string, GpuSettingItem>();
        foreach (var group in settings.GroupBy(s => s.Group))
        {
            var row = new GpuSettingGroup(group.Key);
            foreach (var setting in group)
            {
                // A parent is found only if it came earlier, in this group or a previous one;
                // otherwise the item gets a null parent.
                var item = new GpuSettingItem(this, setting,
                    setting.ParentId is { } parent ? items.GetValueOrDefault(parent) : null);
                items[setting.Id] = item;
                row.Items.Add(item);
            }
            Groups.Add(row);
        }

        PresetRows.Clear();
        if (p.State == ProviderState.Ready)
            foreach (var preset in p.Presets) PresetRows.Add(new PresetRow(this, preset));

        // Shows the change label, a dot, then the local month, day and time; with no recorded
        // change the line is null.
        LastChange = _tuning.LastChange(p) is { } last
            ? string.Format(CultureInfo.CurrentCulture, "{0} · {1:MMM d, HH:mm}", last.Label, last.At.ToLocalTime())
            : null;
        Raise(nameof(HasSettings));
        Raise(nameof(HasPresets));
        CommandManager.InvalidateRequerySuggested();
    }
}
