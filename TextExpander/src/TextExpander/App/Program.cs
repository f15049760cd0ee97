/*
 * Runs the app as a single instance: the process that first registers the "main" key starts the
 * WinUI application, while any later process hands its activation to that instance and exits. A
 * startup exception from App is logged, then rethrown.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using TextExpander.App.Native;

namespace TextExpander.App;

public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();

        // Returning 0 here ends this process without creating any UI.
        if (RedirectedToRunningInstance())
        {
            return 0;
        }

        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            try
            {
                new App();
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                throw;
            }
        });
        return 0;
    }

    private static bool RedirectedToRunningInstance()
    {
        var mainInstance = AppInstance.FindOrRegisterForKey("main");
        if (mainInstance.IsCurrent)
        {
            // Later launches arrive through this event; if App.Instance is still null, the
            // activation is ignored.
            mainInstance.Activated += (_, _) => App.Instance?.OnRedirectedActivation();
            return false;
        }

        // Lets the main instance bring its own window to the foreground.
        Win32.AllowSetForegroundWindow(mainInstance.ProcessId);
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        var done = new ManualResetEvent(false);
        _ = Task.Run(async () =>
        {
            try { await mainInstance.RedirectActivationToAsync(activation); }
            finally { done.Set(); }
        });
        // Waits at most 5000 ms while still pumping COM messages on this STA thread; a timeout
        // still returns true.
        Win32.CoWaitForMultipleObjects(0, 5000, 1, new[] { done.SafeWaitHandle.DangerousGetHandle() }, out _);
        return true;
    }
}
