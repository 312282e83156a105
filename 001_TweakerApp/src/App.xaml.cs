using System.Windows;
using System.Windows.Threading;
using Tweaker.App.ViewModels;
using Tweaker.Runtime;
using Velopack;

namespace Tweaker.App;

public partial class App : Application
{
    /// <summary>The one host every page reads; created before the main view model.</summary>
    public static TweakerHost Host { get; private set; } = null!;

    [STAThread]
    public static void Main()
    {
        // Velopack's install, update and uninstall hooks must run before anything else.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Host = new TweakerHost();
        DispatcherUnhandledException += (_, args) =>
        {
            Infrastructure.Shell.Error(args.Exception);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Host.Log.Error("unhandled", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Host.Log.Error("unobserved task", args.Exception);
            args.SetObserved();
        };

        // A game session that did not end (crash, task kill) is undone before anything else runs.
        try
        {
            if (RuntimeSession.Recover(Host.Paths, Host.Journal, Host.Log) is { } report)
                Host.Log.Info("runtime recovery: " + string.Join("; ", report.Messages));
        }
        catch (Exception ex) { Host.Log.Error("runtime recovery", ex); }

        var vm = new MainViewModel();
        if (Environment.GetEnvironmentVariable("TWEAKER_SCAN_FAIL") is { Length: > 0 } phase)
            vm.Scan.FailAt = phase;
        var window = new MainWindow(vm);
        MainWindow = window;
        window.Show();
    }
}
