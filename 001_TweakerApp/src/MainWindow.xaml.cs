using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Tweaker.App.Infrastructure;
using Tweaker.App.ViewModels;

namespace Tweaker.App;

public partial class MainWindow : Window
{
    const int HotkeyId = 0x7A9;
    const int WmHotkey = 0x0312;
    const uint ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000, VkF9 = 0x78;

    readonly MainViewModel _vm;
    bool _closing, _shuttingDown;
    IntPtr _hwnd;

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        vm.PrewarmRequested += page =>
            ((PageViewCache)Application.Current.Resources["PageViewCache"]).Prewarm(page, RenderSize);
        Activated += (_, _) => vm.Account.NotifyResumed();
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Loaded += (_, _) => _ = vm.Updates.StartBackgroundCheckAsync();

        // The licence check starts once the agreement is accepted: at once when it already is.
        if (vm.Legal.NeedsAcceptance) vm.Legal.Accepted += () => _ = vm.Account.StartAsync();
        else _ = vm.Account.StartAsync();
    }

    void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) Dispatcher.BeginInvoke(_vm.Account.NotifyResumed);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        // Ctrl+Shift+F9 starts a benchmark capture even while the game has the focus.
        if (!RegisterHotKey(_hwnd, HotkeyId, ModControl | ModShift | ModNoRepeat, VkF9))
            App.Host.Log.Warn("Ctrl+Shift+F9 could not be registered; another program holds it");
    }

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            _vm.Benchmark.OnHotkey();
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>Closes without the restart confirmation (the caller has already decided).</summary>
    public void CloseWithoutAsking() => _ = CloseAsync(ask: false);

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closing) return;
        e.Cancel = true;
        _ = CloseAsync(ask: true);
    }

    async Task CloseAsync(bool ask)
    {
        if (_shuttingDown) return;
        if (ask && !await _vm.ConfirmCloseAsync()) return;
        _shuttingDown = true;
        // The runtime keeps its enabled flag, so it resumes on the next start.
        if (_vm.Runtime.IsRunning) await _vm.Runtime.StopAsync();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        UnregisterHotKey(_hwnd, HotkeyId);
        _vm.Account.Dispose();
        _vm.Updates.Dispose();
        _vm.Hardware.Dispose();
        _closing = true;
        // After the current closing has returned: WPF refuses Close() while the window is closing.
        Dispatcher.BeginInvoke(Close);
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
