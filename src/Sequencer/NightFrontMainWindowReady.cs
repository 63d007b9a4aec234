using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using TS = System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Helpers to await until the application's main window is actually on screen.
    /// </summary>
    internal static class NightFrontMainWindowReady
    {
        /// <summary>
        /// This is how often readiness is polled while no Loaded event arrives.
        /// </summary>
        internal static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Completes once the main window is loaded and visible, polling only on the UI
        /// thread. Completes at once when there is no UI dispatcher; cancels with the token.
        /// </summary>
        internal static Task WhenReadyAsync(CancellationToken token)
        {
            var dispatcher = NightFrontUiThread.Current;
            // Without a dispatcher there is no window to wait for, so callers continue at once
            // instead of hanging.
            return dispatcher is null
                ? TS.Task.CompletedTask
                : WhenReadyAsync(
                    dispatcher,
                    () => Application.Current?.MainWindow,
                    IsUp,
                    PollEvery,
                    token);
        }

        /// <summary>
        /// "Being visible" is not the same as "is there": the window must be both
        /// loaded and visible.
        /// </summary>
        internal static bool IsUp(Window window)
        {
            // A window that has loaded but is hidden, or is shown but not yet loaded, does not
            // count as up.
            return window.IsLoaded && window.IsVisible;
        }

        internal static Task WhenReadyAsync(
            Dispatcher dispatcher,
            Func<Window> mainWindow,
            Func<Window, bool> isUp,
            TimeSpan pollEvery,
            CancellationToken token)
        {
            // RunContinuationsAsynchronously keeps awaiters of the returned task from running
            // inline inside Check on the UI thread when TrySetResult is called.
            var ready = new TS.TaskCompletionSource<bool>(
                TS.TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = token.Register(() => ready.TrySetCanceled(token));
            // Disposing the cancellation registration on any outcome releases the callback that
            // would otherwise stay registered on a long-lived token.
            ready.Task.ContinueWith(_ => registration.Dispose(), TS.TaskScheduler.Default);

            Window watched = null;
            DispatcherTimer timer = null;

            // The Loaded side catches the window as it comes up; the timer side catches the
            // cases that raise nothing, such as a window that is not visible yet. The timer
            // stops on readiness or cancellation.
            RoutedEventHandler loaded = null;

            void Attach(Window window)
            {
                // Attaching the same window twice would subscribe Loaded twice, so an unchanged
                // window is left as it is.
                if (ReferenceEquals(window, watched))
                {
                    return;
                }

                if (watched != null)
                {
                    watched.Loaded -= loaded;
                }

                watched = window;
                if (watched != null)
                {
                    watched.Loaded += loaded;
                }
            }

            void Finish()
            {
                // Detaching from Loaded in Finish means a finished wait no longer keeps a handler
                // on the main window.
                Attach(null);
                timer?.Stop();
            }

            void Check()
            {
                // A cancelled wait reaches here on the next tick or Loaded event; that path only
                // stops the timer and detaches.
                if (ready.Task.IsCompleted)
                {
                    Finish();
                    return;
                }

                Window window = null;
                try
                {
                    window = mainWindow();
                    if (window != null && isUp(window))
                    {
                        ready.TrySetResult(true);
                        Finish();
                        return;
                    }
                }
                catch (Exception)
                {
                    // Reading the window can throw during shutdown; treat it as "not shown yet".
                    window = null;
                }

                // When the window could not be read, the Loaded handler is removed and only the
                // timer keeps watching.
                Attach(window);

                if (timer is null)
                {
                    timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                    {
                        Interval = pollEvery,
                    };
                    timer.Tick += (_, _) =>
                    {
                        // The timer is stopped before Check runs, and Check starts it again only
                        // while the window is still not up, so each tick is a single one-shot
                        // look.
                        timer.Stop();
                        Check();
                    };
                }

                timer.Start();
            }

            loaded = (_, _) => Check();

            // BeginInvoke so the first look happens under the dispatcher rather than on
            // the caller's thread; Check() always runs under the dispatcher.
            dispatcher.BeginInvoke(
                (Action)Check,
                DispatcherPriority.Background);

            return ready.Task;
        }
    }
}
