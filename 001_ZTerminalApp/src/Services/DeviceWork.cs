using System.Windows;
using System.Windows.Threading;

namespace ZTerminal.App.Services;

/// <summary>Runs work off the UI thread and reports the outcome back on it.</summary>
public static class DeviceWork
{
    /// <summary>Runs the work on a pool thread, then calls onError (if it failed) and onDone on
    /// the UI thread.</summary>
    public static void Run(Action work, Action<Exception> onError, Action onDone)
    {
        Task.Run(() =>
        {
            // The failure is captured so that both callbacks run on the UI thread. onDone runs
            // even after a failure.
            Exception failure = null;
            try {work();} catch (Exception ex) {failure = ex;}
            Dispatch(() =>
            {
                if (failure is not null && onError is not null) onError(failure);
                if (onDone is not null) onDone();
            });
        });
    }

    /// <summary>Runs an action on the UI thread: right away when already on it (or when there is
    /// no application), otherwise posted to its dispatcher.</summary>
    public static void Dispatch(Action action)
    {
        var app = Application.Current;
        // With no application, the action runs on the calling thread, which may be a pool thread.
        if (app is null || app.Dispatcher.CheckAccess()) {action(); return;}
        app.Dispatcher.BeginInvoke(action);
    }
}
