using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace RenvaLix.NINA.Nightfront.Sequencer {

    /// <summary>
    /// Small UI-thread marshalling helpers.
    /// </summary>
    internal static class NightFrontUiThread {

        /// <summary>
        /// Scoped dispatcher override, used in place of <see cref="Application.Current"/>'s dispatcher
        /// when set. It flows across awaits but doesn't change Application.Current globally.
        /// </summary>
        internal static readonly AsyncLocal<Dispatcher?> DispatcherOverride = new AsyncLocal<Dispatcher?>();

        internal static Dispatcher? Current => DispatcherOverride.Value ?? Application.Current?.Dispatcher;

        internal static void Post(Action action) {
            var dispatcher = Current;
            // With no dispatcher (no WPF application) or when already on its thread, the action
            // runs synchronously; otherwise it is queued and Post returns without waiting for it.
            if (dispatcher == null || dispatcher.CheckAccess()) {
                action();
            } else {
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
