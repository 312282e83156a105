using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;

using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;
using Tweaker.Runtime.Customize;
using Tweaker.Runtime.Scanning;
using Tweaker.Windows.Handlers;

namespace Tweaker.App.ViewModels;

/// <summary>One Customize setting: its options and which one Windows uses now.</summary>
public sealed class CustomSettingRow : ObservableObject
{
    private int _current;
    private bool _busy;

    public CustomSettingRow(CustomSetting setting, int current)
    {
        Setting = setting;
        _current = current;
    }

    public CustomSetting Setting { get; }
    public string Title => Setting.Title;
    public string? Description => Setting.Description;
    public SettingControl Control => Setting.Control;
    public IReadOnlyList<CustomOption> Options => [.. Setting.Options.Select((o, i) => new CustomOption(this, i, o.Label))];

    /// <summary>False when the setting needs a newer Windows build than this PC runs.</summary>
    public bool Supported => Setting.SupportedOn(Environment.OSVersion.Version.Build);
    public string? RequiredText => !Supported && Setting.MinBuild is { } b ? CustomSettings.RequiredWindows(b) : null;
    public bool CanChoose => Supported && !IsBusy;

    /// <summary>The option Windows uses now; -1 when the value is none of the listed options.</summary>
    public int Current
    {
        get => _current;
        set { if (Set(ref _current, value)) { Raise(nameof(IsOn)); Raise(nameof(IsCustomValue)); } }
    }

    /// <summary>A switch is on when its second option (the non-default one) is current.</summary>
    public bool IsOn => Current == 1;
    public bool IsCustomValue => Supported && Current < 0;
    public string CustomValueText => S.NotOneOfOurs;

    /// <summary>Raises IsOn when it ends, so a switch the user flipped shows the real state again after a refusal.</summary>
    public bool IsBusy { get => _busy; set { if (Set(ref _busy, value)) { Raise(nameof(CanChoose)); if (!value) Raise(nameof(IsOn)); } } }
}

/// <summary>One option of a setting, as a button chooses it.</summary>
public sealed record CustomOption(CustomSettingRow Row, int Index, string Label);

/// <summary>Settings grouped as Windows groups them.</summary>
public sealed record CustomSettingGroup(string Title, IReadOnlyList<CustomSettingRow> Rows);

/// <summary>
/// Personal Windows preferences (taskbar, File Explorer, appearance, input). Each choice goes through the engine, so
/// it has a snapshot and can be undone in History.
/// </summary>
public sealed class CustomizeViewModel : PageViewModel, IScanConsumer
{
    private readonly MainViewModel _main;
    private string? _pending;

    public CustomizeViewModel(MainViewModel main) => _main = main;

    public override string Title => S.Customize;
    public override string Icon => "\uE771";
    public override string Group => "System";
    public string Subtitle => S.CustomizeSubtitle;

    public ObservableCollection<CustomSettingGroup> Groups { get; } = [];

    /// <summary>What still has to happen before every change shows (Explorer restart or sign-out), or null.</summary>
    public string? PendingNote { get => _pending; private set { Set(ref _pending, value); Raise(nameof(ExplorerPending)); } }
    public bool ExplorerPending => _pending == S.ExplorerPending;

    /// <summary>Parameter: an option to choose, or a row alone to flip a switch.</summary>
    public ICommand ChooseCommand => field ??= new RelayCommand(p =>
    {
        (CustomSettingRow? row, int index) = p switch
        {
            CustomOption o => (o.Row, o.Index),
            CustomSettingRow r => (r, r.IsOn ? 0 : 1),
            _ => (null, -1),
        };
        if (row is not null && row.CanChoose && index >= 0 && index != row.Current) _ = ChooseAsync(row, index);
    });

    public ICommand RestartExplorerCommand => field ??= new RelayCommand(RestartExplorer, () => ExplorerPending);

    public void Accept(ScanResult result)
    {
        Fill(result.Settings);
        MarkLoaded();
    }

    protected override async Task LoadAsync()
    {
        var states = await Task.Run(() => CustomSettings.Current.ToDictionary(s => s.Id, s => CustomSettings.Detect(s, App.Host.Engine)));
        Fill(states);
    }

    private void Fill(IReadOnlyDictionary<string, int> states)
    {
        Groups.Clear();
        foreach (var group in CustomSettings.Current.GroupBy(s => s.Group))
            Groups.Add(new CustomSettingGroup(group.Key,
                [.. group.Select(s => new CustomSettingRow(s, states.TryGetValue(s.Id, out var i) ? i : -1))]));
    }

    private async Task ChooseAsync(CustomSettingRow row, int index)
    {
        var setting = row.Setting;
        var option = setting.Options[index];
        row.IsBusy = true;
        try
        {
            if (setting.RequiresAdmin && !await Shell.EnsureElevatedAsync()) return;
            var tweak = CustomSettings.ToTweak(setting, option);
            var (_, outcomes) = await Task.Run(() => App.Host.Engine.Apply([tweak], App.Host.LightFacts,
                new ApplyOptions { Label = tweak.Name }));
            var outcome = outcomes.Single();
            var ok = outcome.Kind is OutcomeKind.Applied or OutcomeKind.AlreadyCompliant;
            if (ok)
            {
                SettingChange.Broadcast(CustomSettings.BroadcastAreas(setting));
                row.Current = index;
                PendingNote = setting.Refresh switch
                {
                    SettingRefresh.Explorer => S.ExplorerPending,
                    SettingRefresh.SignOut => S.SignOutPending,
                    _ => PendingNote,
                };
            }
            Shell.Report(ok ? ActivityLevel.Success : ActivityLevel.Warning,
                ok ? $"{setting.Title}: {option.Label}" : $"Could not change {setting.Title}",
                outcome.Message is null ? null : [outcome.Message]);
            _main.SystemChanged();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Shell.Error(e);
        }
        finally
        {
            row.IsBusy = false;
        }
    }

    /// <summary>Ends File Explorer and starts it again, so the taskbar and Explorer settings show.</summary>
    private void RestartExplorer()
    {
        try
        {
            // Only this session's shell: an elevated process would otherwise also reach other signed-in users' Explorer.
            var session = Process.GetCurrentProcess().SessionId;
            foreach (var p in Process.GetProcessesByName("explorer"))
                using (p) if (p.SessionId == session) { p.Kill(); p.WaitForExit(5000); }
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false });
            PendingNote = null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Shell.Error(e);
        }
    }
}
