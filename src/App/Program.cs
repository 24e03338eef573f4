using System.IO;
using System.Net.Http;
using System.Threading;
using WForms = System.Windows.Forms;
using WPF = System.Windows;
using WThreading = System.Windows.Threading;

namespace Encore;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Uninstall is handled before the single-instance mutex, so it still works while another
        // copy is running.
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
        {
            Installer.Uninstall();
            return;
        }

        // A build started from a bin folder, with --portable, or restarted by an update (--updated)
        // counts as running in place and is never offered the installer.
        var inPlace = args.Contains("--portable", StringComparer.OrdinalIgnoreCase)
                   || args.Contains("--updated", StringComparer.OrdinalIgnoreCase)
                   || (Environment.ProcessPath ?? "").Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        if (!inPlace && Installer.OfferInstall())
            return;

        // Only the first process gets ownership of the named mutex. The using keeps it held until
        // Main returns, which means for the whole life of the app.
        using var single = new Mutex(true, "Encore.SingleInstance.v1", out bool first);
        using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, "Encore.ShowPlayer.v1");
        // An update starts this copy while the old one is still quitting, so it waits for the old
        // one to let go. A copy that ends without releasing leaves the mutex abandoned, and owned.
        if (!first && args.Contains("--updated", StringComparer.OrdinalIgnoreCase))
        {
            try { first = single.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { first = true; }
        }
        if (!first)
        {
            // Already running: ask it to show itself, then exit.
            signal.Set();
            return;
        }

        Log.Write("start");
        // The installed copy registers itself on every start, so a moved or updated copy shows its
        // place and version in Settings › Apps.
        if (Installer.IsInstalledCopy) Installer.Register();
        WForms.Application.EnableVisualStyles();

        // OnExplicitShutdown stops the app from quitting when the last window closes. Hiding the
        // player or closing the hub leaves the tray running, and only Quit ends the process.
        var app = new WPF.Application
        {
            ShutdownMode = WPF.ShutdownMode.OnExplicitShutdown,
        };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write("unhandled", e.Exception);
            // Marking the exception handled keeps one failing handler from ending the whole tray
            // app. The error is only logged.
            e.Handled = true;
        };

        var controller = new AppController(app);
        controller.Start();

        // Listen for a second launch to bring the player back.
        var listener = new Thread(() =>
        {
            // The loop never ends, so the thread is a background thread and does not keep the
            // process alive after Shutdown.
            while (true)
            {
                signal.WaitOne();
                // The wait runs on a worker thread, so showing the player is sent to the UI
                // dispatcher.
                app.Dispatcher.BeginInvoke(controller.ShowPlayer);
            }
        })
        { IsBackground = true };
        listener.Start();

        app.Run();
    }
}
