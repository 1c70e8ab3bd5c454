using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.IO;
using System.Threading;
using DaltaNex.App.Platform;

namespace DaltaNex.App;

public static class Program
{
    /// <summary>
    /// Whether this is the sample run (<c>--sample</c> on the command line): sample dramas and
    /// in-memory services, no engine. Set once, at the start of <see cref="Main"/>.
    /// </summary>
    public static bool SampleMode { get; private set; }

    [STAThread]
    static int Main(string[] args)
    {
        SampleMode = args.Contains("--sample", StringComparer.OrdinalIgnoreCase);

        // Velopack MUST run before any other process work — Velopack invokes the
        // exe with install/update/uninstall args, and those need to short-circuit
        // here so the install/update/uninstall completes before WinUI ever spins
        // up. If the hooks don't apply we skip — no-op for the running app.
        if (DaltaNex.Presentation.Updates.InstallerHooks.ShouldRun(args, AppContext.BaseDirectory, File.Exists))
        {
            Velopack.VelopackApp.Build()
                .SetArgs(args)
                .SetAutoApplyOnStartup(false)
                // After a fresh install over a legacy "DaltaNex Downloader" footprint,
                // drop the old one so the user doesn't end up with two entries in
                // Settings > Apps. This hook runs in the short-lived Velopack
                // subprocess — after-install by definition comes before any window
                // build, so there's nothing here to race the app's own UI.
                .OnAfterInstallFastCallback(_ => OldInstall.RemoveQuietly(
                    TimeSpan.FromSeconds(22), HookLog().Info))
                .OnBeforeUninstallFastCallback(_ => { })
                .Run();

        }

        // COM wrapper support has to be in place before the single-instance check and WinUI make
        // any WinRT calls.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // When a second launch finds a copy already running, hand off its args
        // and exit before any WinUI plumbing runs.
        if (SingleInstance.HandOffToRunningApp()) return 0;

        App? app = null;
        Application.Start(p =>
        {
            // WinUI async continuations must resume on the UI thread; without this context, code
            // after an await could touch XAML objects from a thread-pool thread.
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            app = new App();
        });
        // Application.Start returns only once the app has exited, so pending updates are applied
        // after the window is gone, never while it is running. app stays null if the start
        // callback never ran.
        app?.FinishUpdates();
        return 0;
    }

    /// <summary>Log for the short-lived Velopack CLI subprocess, written to the logs folder
    /// under <c>EngineHost.DataFolder</c>.</summary>
    static DaltaNex.Presentation.Diagnostics.AppLog HookLog() =>
        new(new DaltaNex.Presentation.AppPaths(DaltaNex.Bridge.EngineHost.DataFolder).LogsFolder, 1048576L);
}
