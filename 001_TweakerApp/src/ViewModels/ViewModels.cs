/*
 * View models behind a WPF tool's pages. Row types wrap hardware facts, GPU settings, presets, fan
 * modes and fan-curve points. Setting, preset and fan-mode rows do not change anything themselves:
 * they pass the change to their HardwareViewModel page and stay disabled while that page reports
 * IsChanging. LegalViewModel holds back the license overlay until the agreement version is
 * accepted. PageViewModel gives each page a lazy first load and a busy flag. DialogViewModel turns
 * a button press into a completed task, and ToastViewModel maps one activity entry to display text
 * and an icon.
 */
using System.Windows.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Resources;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Hardware;
using Tweaker.Runtime.Legal;

namespace Tweaker.App.ViewModels;

/// <summary>
/// Label is fixed at construction; only Value goes through Set, so only Value can tell bindings
/// about later updates.
/// </summary>
public sealed class ValueRow(string label, string value) : ObservableObject
{
    private string _value = value;

    public string Label { get; } = label;

    public string Value
    {
        get => _value;
        set => Set(ref _value, value);
    }
}

/// <summary>
/// Any status besides the three listed falls to "Supported" text with a Neutral kind.
/// </summary>
public sealed class FactRow(HardwareFact fact)
{
    public string Label => fact.Label;

    public string Value => fact.Value;

    public string? Detail => fact.Detail;

    public string StatusText => fact.Status switch
    {
        HardwareStatus.AlreadyOptimal => "Already optimal",
        HardwareStatus.ActionRecommended => "Action recommended",
        HardwareStatus.Unavailable => "Unavailable",
        _ => "Supported",
    };

    public StatusKind Kind => fact.Status switch
    {
        HardwareStatus.AlreadyOptimal => StatusKind.Positive,
        HardwareStatus.ActionRecommended => StatusKind.Warning,
        HardwareStatus.Unavailable => StatusKind.Off,
        _ => StatusKind.Neutral,
    };
}

public sealed class GpuSettingGroup(string name)
{
    public string Name { get; } = name;

    public ObservableCollection<GpuSettingItem> Items { get; } = [];
}

/// <summary>
/// Wraps one GPU setting. The page is kept for sending changes and reading its busy state, and the
/// parent is kept so a child row can follow its parent toggle.
/// </summary>
public sealed class GpuSettingItem : ObservableObject
{
    private readonly HardwareViewModel _page;
    private readonly GpuSetting _setting;
    private readonly GpuSettingItem? _parent;
    private int _number;

    public GpuSettingItem(HardwareViewModel page, GpuSetting setting, GpuSettingItem? parent)
    {
        _page = page;
        _setting = setting;
        _parent = parent;
        // The slider value is seeded from the stored text only for Number settings; otherwise it
        // is Min. For example, "75" gives 75. "1,000" fails to parse, because NumberStyles.Integer
        // allows no group separators, and so gives Min.
        _number = setting.Kind == GpuSettingKind.Number && int.TryParse(
            setting.Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value) ? value : setting.Min;
    }

    public string Id => _setting.Id;
    public string Name => _setting.Name;

    /// <summary>
    /// When the setting is unsupported, its reason is appended to the description and closed with a
    /// period.
    /// </summary>
    public string Description => _setting.Supported
        ? _setting.Description
        : $"{_setting.Description} {_setting.UnsupportedReason}.";

    public bool Supported => _setting.Supported;

    public bool IsChild => _setting.ParentId is not null;

    /// <summary>
    /// A child row is disabled while its parent toggle is off, and every row is disabled while the
    /// page is changing something.
    /// </summary>
    public bool IsEnabled => Supported && !_page.IsChanging && (_parent is null || _parent.IsOn);

    public bool IsToggle => _setting.Kind == GpuSettingKind.Toggle;

    public bool IsChoice => _setting.Kind == GpuSettingKind.Choice;

    public bool IsNumber => _setting.Kind == GpuSettingKind.Number;

    public bool IsAction => _setting.Kind == GpuSettingKind.Action;

    public string? UnsupportedReason => _setting.Supported ? null : _setting.UnsupportedReason;

    // Toggle.
    public bool IsOn
    {
        // Only the exact text "true" counts as on; "True" or "1" read as off.
        get => _setting.Value == "true";
        // The setter stores nothing locally, so the getter keeps reading _setting.Value; the
        // returned request task is not awaited.
        set => _page.RequestAsync([(Id, value ? "true" : "false")], Name, alwaysConfirm: false);
    }

    // Choice.
    public IReadOnlyList<GpuChoice> Choices => _setting.Choices;

    public GpuChoice? Selected
    {
        // Returns null when no choice's value matches the stored value.
        get => _setting.Choices.FirstOrDefault(c => c.Value == _setting.Value);
        set
        {
            // A null selection, or re-picking the current value, sends no request.
            if (value is not null && value.Value != _setting.Value)
            {
                _page.RequestAsync([(Id, value.Value)], Name, alwaysConfirm: false);
            }
        }
    }

    // Number.
    public int Minimum => _setting.Min;

    public int Maximum => _setting.Max;

    public int Step => _setting.Step;

    public double Number
    {
        get => _number;
        set
        {
            // Slider values arrive as doubles and are rounded with .NET's default to-even rule:
            // 41.6 gives 42 and 2.5 gives 2. If the rounded value is unchanged, nothing is sent,
            // so small slider moves do not flood the page with requests.
            var snapped = (int)Math.Round(value);
            if (snapped == _number)
            {
                return;
            }

            // Unlike IsOn, the new number is kept locally before the request, so the slider and
            // its label follow the user at once.
            _number = snapped;
            Raise(nameof(Number));
            Raise(nameof(NumberText));
            // The value is sent as invariant text, while NumberText formats it in the user's
            // culture for display only.
            _page.RequestAsync([(Id, snapped.ToString(CultureInfo.InvariantCulture))], Name, alwaysConfirm: false);
        }
    }

    public string NumberText => _number.ToString(CultureInfo.CurrentCulture);

    // Action.
    public ICommand ActionCommand => field ??= new AsyncCommand(
        () => _page.RunActionAsync(this),
        () => IsEnabled);
}

/// <summary>
/// A preset sends all of its targets in one request, and unlike single settings it always asks for
/// confirmation.
/// </summary>
public sealed class PresetRow(HardwareViewModel page, GpuPresetDefinition preset)
{
    public string Name => preset.Name;

    public string Description => preset.Description;

    public ICommand ApplyCommand => field ??= new AsyncCommand(
        () => page.RequestAsync(
            preset.Targets,
            $"{preset.Name} preset",
            alwaysConfirm: true),
        () => !page.IsChanging);
}

/// <summary>
/// An unavailable mode gets a tooltip, and its command cannot execute whatever the page state.
/// </summary>
public sealed class FanModeRow(HardwareViewModel page, FanMode mode, bool available)
{
    public string Name => HardwareTuningService.Name(mode);

    public bool Available => available;

    public string? Tooltip => available ? null : "Not available for this GPU through the vendor's official interface.";

    public ICommand SelectCommand => field ??= new AsyncCommand(
        () => page.SelectFanModeAsync(mode),
        () => available && !page.IsChanging);
}

public sealed class FanPointRow(int temperature, int speed) : ObservableObject
{
    private int _temperature = temperature;
    private int _speed = speed;

    public int Temperature
    {
        get => _temperature;
        set => Set(ref _temperature, value);
    }

    public int Speed
    {
        get => _speed;
        set => Set(ref _speed, value);
    }
}

/// <summary>
/// The overlay is shown while acceptance of Version is pending or while the user has opened the
/// agreement to read it.
/// </summary>
public sealed class LegalViewModel : ObservableObject
{
    private readonly AgreementStore _store;
    private bool _needsAcceptance;
    private bool _viewing;

    public LegalViewModel(AgreementStore store)
    {
        _store = store;
        // Acceptance is checked once here; after that only AcceptCommand clears it.
        _needsAcceptance = !store.IsAccepted(Version);
        Text = LoadText();
    }

    public string Text { get; }

    public string Version => "1.0";

    public bool NeedsAcceptance
    {
        get => _needsAcceptance;
        private set
        {
            // Set reports whether the value changed, so ShowOverlay is raised only on real
            // changes.
            if (Set(ref _needsAcceptance, value))
            {
                Raise(nameof(ShowOverlay));
            }
        }
    }

    public bool IsViewing
    {
        get => _viewing;
        private set
        {
            if (Set(ref _viewing, value))
            {
                Raise(nameof(ShowOverlay));
            }
        }
    }

    public bool ShowOverlay => NeedsAcceptance || IsViewing;

    public string? AcceptedText
    {
        get
        {
            // With no stored acceptance there is no text; otherwise the local date is shown as
            // abbreviated month, day and year.
            var at = _store.AcceptedAt();
            return at is null
                ? null
                : $"Version {Version}, accepted {at.Value.ToLocalTime():MMM d, yyyy}";
        }
    }

    /// <summary>Raised when the person accepts.</summary>
    public event Action? Accepted;

    /// <summary>
    /// A save failure from IO or permissions is only logged and acceptance still goes ahead for
    /// this session; other exception types propagate and skip the steps below.
    /// </summary>
    public ICommand AcceptCommand => field ??= new RelayCommand(() =>
    {
        try
        {
            _store.Accept(Version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            App.Host.Log.Warn("EULA acceptance could not be saved", exception);
        }

        // NeedsAcceptance is cleared before Accepted fires, so handlers already see the accepted
        // state.
        NeedsAcceptance = false;
        Raise(nameof(AcceptedText));
        App.Host.Log.Info($"EULA {Version} accepted");
        Accepted?.Invoke();
    }, () => NeedsAcceptance);

    /// <summary>
    /// Declining closes the application, and the command works only while acceptance is pending.
    /// </summary>
    public ICommand DeclineCommand => field ??= new RelayCommand(
        () => Application.Current.Shutdown(), () => NeedsAcceptance);

    public ICommand ViewCommand => field ??= new RelayCommand(() => IsViewing = true);

    public ICommand CloseCommand => field ??= new RelayCommand(() => IsViewing = false);

    /// <summary>
    /// Restores the prose flow: the lines of each blank-line paragraph are unwrapped into one line.
    /// Lines that start a numbered or lettered item, and lines that follow an upper-case section title,
    /// are kept on their own lines.
    /// </summary>
    internal static string Reflow(string text)
    {
        // Line endings are normalized first so blank lines split paragraphs. A line holding only
        // spaces does not split a paragraph; it is trimmed away and its neighbours merge.
        var paragraphs = text.Replace("\r\n", "\n").Split("\n\n");

        return string.Join("\n\n", paragraphs
            .Select(paragraph =>
            {
                var lines = paragraph.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                var flowed = new StringBuilder();
                var heading = false;
                foreach (var line in lines)
                {
                    // Matches items such as "a) " or "12. " at the start of a line.
                    var starts = Regex.IsMatch(line, @"^([a-z]\)|\d+\.) ");
                    if (flowed.Length > 0)
                    {
                        flowed.Append(starts || heading ? "\n" : " ");
                    }

                    flowed.Append(line);
                    // A heading is at most 60 characters, contains a letter and is entirely
                    // upper-case. For example, "GRANT OF LICENSE" keeps the line that follows it
                    // on a new line.
                    heading = line.Length <= 60 && line.Any(char.IsLetter) && line == line.ToUpperInvariant();
                }

                return flowed.ToString();
            })
            .Where(p => p.Length > 0));
    }

    private static string LoadText()
    {
        try
        {
            // Both a missing resource and a read failure give the same fallback message instead of
            // an exception.
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Legal/EULA.txt"));
            if (resource is null)
            {
                return "The license agreement could not be loaded. Reinstall MITAREL Tweaker.";
            }

            using var reader = new StreamReader(resource.Stream);
            return Reflow(reader.ReadToEnd());
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            return "The license agreement could not be loaded. Reinstall MITAREL Tweaker.";
        }
    }
}

/// <summary>
/// Base for navigable pages: the first open triggers a load, Refresh reloads, and IsBusy is true
/// for the length of each load.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    private bool _loaded;
    private bool _busy;

    public abstract string Title { get; }

    public abstract string Icon { get; }

    public abstract string Group { get; }

    public ICommand RefreshCommand => field ??= new AsyncCommand(ReloadAsync);

    public virtual string? Badge => null;

    public void RaiseBadge() => Raise(nameof(Badge));

    public bool IsBusy
    {
        get => _busy;
        protected set => Set(ref _busy, value);
    }

    public override string ToString() => Title;

    /// <summary>Loads the page the first time it is opened.</summary>
    public Task EnsureLoadedAsync()
    {
        // The flag is set before loading starts, so a second call during the first load does
        // nothing. A failed first load is then retried only by RefreshCommand.
        if (_loaded)
        {
            return Task.CompletedTask;
        }

        _loaded = true;
        return ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        // The finally block clears IsBusy even when LoadAsync throws; the exception still reaches
        // the caller.
        IsBusy = true;
        try
        {
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Lets a subclass mark itself loaded, so a later EnsureLoadedAsync returns without loading.
    /// </summary>
    protected void MarkLoaded() => _loaded = true;

    protected abstract Task LoadAsync();
}

/// <summary>
/// Result completes on the first button pressed. TrySetResult ignores later presses, so the first
/// choice wins.
/// </summary>
public sealed class DialogViewModel : ObservableObject
{
    private readonly TaskCompletionSource<DialogChoice> _tcs = new();

    public DialogViewModel(DialogRequest request)
    {
        Request = request;
    }

    public DialogRequest Request { get; }

    public Task<DialogChoice> Result => _tcs.Task;

    /// <summary>
    /// The Cancel and Alternate buttons exist only when their texts are given.
    /// </summary>
    public bool HasCancel => Request.CancelText is not null;

    public bool HasAlternate => Request.AlternateText is not null;

    public ICommand ConfirmCommand => field ??= new RelayCommand(() => _tcs.TrySetResult(DialogChoice.Confirm));

    public ICommand CancelCommand => field ??= new RelayCommand(() => _tcs.TrySetResult(DialogChoice.Cancel));

    public ICommand AlternateCommand => field ??= new RelayCommand(() => _tcs.TrySetResult(DialogChoice.Alternate));
}

public sealed class ToastViewModel(ActivityEntry entry) : ObservableObject
{
    public ActivityEntry Entry { get; } = entry;

    public string Title => Entry.Title;

    /// <summary>
    /// Only the entry's first detail line is shown, or null when it has none.
    /// </summary>
    public string? Detail => Entry.Details.FirstOrDefault();

    public ActivityLevel Kind => Entry.Kind;

    /// <summary>
    /// Each listed level gets its own icon-font glyph; any other level gets the fallback glyph.
    /// </summary>
    public string Glyph => Entry.Kind switch
    {
        ActivityLevel.Success => "\uE73E",
        ActivityLevel.Warning => "\uE7BA",
        ActivityLevel.Error => "\uEA39",
        _ => "\uE946",
    };
}
