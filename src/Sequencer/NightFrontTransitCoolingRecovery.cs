/*
 * Restores a camera's cooler setpoint after a NINA restart interrupted a transit, checking both on
 * a timer and whenever the camera connects. Start calls Load, which reads the pending restores
 * from the night store and keeps only tonight's. If any remain, Start subscribes to camera
 * connects and starts a background loop. The loop and the connect handler both call
 * CheckOnceAsync, which a one-slot semaphore serializes. CheckOnceAsync either abandons every item
 * once the observing night has changed, or hands each one to TryRestoreAsync. Dispose stops the
 * loop and removes the connect handler.
 */
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyCamera;
using NINA.Equipment.Interfaces.Mediator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Puts a camera's setpoint back after NINA restarted during a transit.
    ///
    /// <see cref="NightFrontTransitNightStore"/> keeps the pending restores on disk, and this class acts on
    /// them. It waits for the camera and starts the restore once the transit's window has ended.
    ///
    /// A restore that cannot be known to be safe is not made. The camera must be connected and no transit
    /// may be running. The profile the transit ran under must be active, and the observing night must not
    /// have ended. Until then the pending restore is kept. It is checked again on each poll and on each
    /// camera connect.
    /// </summary>
    public sealed class NightFrontTransitCoolingRecovery : IDisposable
    {
        /// <summary>
        /// How long the background loop sleeps between checks when no interval is passed in.
        /// </summary>
        internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(30);

        private readonly ICameraMediator camera;
        private readonly Func<DateTime> utcNow;
        private readonly Func<bool> anyTransitRunning;
        private readonly TimeSpan pollInterval;
        private readonly TimeSpan restoreTimeout;
        private readonly Action<string> warn;

        /// <summary>
        /// Lets only one CheckOnceAsync run at a time, so the poll loop and a connect handler
        /// cannot walk the list or start two restores together.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by Dispose. This ends the loop's delay, which then throws
        /// OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Guarded by lock(pending), which also guards heldForProfile. An item leaves the list only
        /// once it is dealt with or the night ends.
        /// </summary>
        private readonly List<(string Id, string Name)> pending = new List<(string, string)>();
        /// <summary>
        /// Ids whose latest profile check found a different profile active. It only decides which
        /// warning text is shown when the night ends.
        /// </summary>
        private readonly HashSet<string> heldForProfile = new HashSet<string>();
        /// <summary>
        /// Observing night set by Load. CheckOnceAsync compares each new check against it.
        /// </summary>
        private DateTime tonight;
        /// <summary>
        /// Profile id captured by Load. When it is null or empty, OtherProfileActive never holds a
        /// restore back.
        /// </summary>
        private string profile;
        private bool subscribed;
        /// <summary>
        /// Set once per instance, so the waiting-for-camera message is logged a single time across
        /// all items and checks.
        /// </summary>
        private bool waitingForCameraSaid;
        private bool disposed;

        public NightFrontTransitCoolingRecovery(
            ICameraMediator camera,
            Func<DateTime> utcNow = null,
            Func<bool> anyTransitRunning = null,
            TimeSpan? pollInterval = null,
            TimeSpan? restoreTimeout = null,
            Action<string> warn = null)
        {
            this.camera = camera;
            // Each omitted argument falls back to the live source: the logger, the system clock,
            // the container's running flag and its timeout. Tests can pass their own.
            this.warn = warn ?? (message => Logger.Warning(message));
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            this.anyTransitRunning = anyTransitRunning ?? (() => NightFrontTransitContainer.AnyRunning);
            this.pollInterval = pollInterval ?? DefaultPollInterval;
            this.restoreTimeout = restoreTimeout ?? NightFrontTransitContainer.RestoreTimeout;
        }

        /// <summary>Reservations still owed a restore (for tests and diagnostics).</summary>
        internal IReadOnlyList<string> Pending { get { lock (pending) return pending.Select(p => p.Id).ToList(); } }

        /// <summary>Call once, when the plugin loads. Does nothing when no restore is pending.</summary>
        public void Start()
        {
            try
            {
                // When nothing is pending, no handler is attached and no loop starts, so Dispose
                // has nothing to unsubscribe.
                if (!Load()) return;
                camera.Connected += OnConnected;
                // Records the subscription so Dispose knows it must detach the handler.
                subscribed = true;
                // Fire-and-forget: LoopAsync catches and logs its own exceptions.
                _ = Task.Run(LoopAsync);
            }
            catch (Exception e)
            {
                Logger.Warning("NightFront: could not look for a transit setpoint left pending by a NINA restart: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the pending restores for the current observing night into memory and returns whether any are
        /// waiting.
        /// </summary>
        internal bool Load()
        {
            var now = utcNow();
            // Entries and later checks are compared by observing-night date, not by the calendar
            // date of the current UTC time.
            tonight = NightFrontMetadataPaths.ObservingNight(NightFrontUtc.AsUtc(now)).Date;
            var nightKey = NightFrontTransitNightStore.NightKey(tonight);
            profile = NightFrontTransitNightStore.ProfileId;

            foreach (var entry in NightFrontTransitNightStore.LoadPendingRestores(now))
            {
                // A missing RestoreTo is formatted as NaN; this value is only used in log text.
                var prior = NightFrontTransitCooling.Format(entry.RestoreTo.GetValueOrDefault(double.NaN));
                // Entries from another night are only logged. They never enter pending, so they
                // are never restored.
                if (!NightFrontTransitNightStore.IsForNight(entry, nightKey))
                {
                    Logger.Info(
                        $"NightFront: {entry.Name ?? entry.ReservationId}: a setpoint of {prior} °C was still to be put back after the transit on the night of {entry.Night}; " +
                        "it is from another night, so it is not restored now.");
                    continue;
                }

                lock (pending) pending.Add((entry.ReservationId, entry.Name));
                Logger.Info(
                    $"NightFront: {entry.Name ?? entry.ReservationId}: NINA restarted during this transit tonight; the camera's setpoint is to be put back to {prior} °C " +
                    "once its window has ended and the camera is connected.");
            }

            lock (pending) return pending.Count > 0;
        }

        private async Task LoopAsync()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Stops for good once nothing is left. The connect handler stays attached
                    // until Dispose.
                    if (await CheckOnceAsync().ConfigureAwait(false)) return;
                    // Cancelling stop makes this delay throw, and the empty catch below ends the
                    // loop quietly.
                    await Task.Delay(pollInterval, stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other exception ends polling. Remaining items are then checked again only
                // when the camera connects.
                Logger.Warning("NightFront: the transit setpoint restore after a NINA restart stopped: " + e.Message);
            }
        }

        /// <summary>
        /// Returns at once so the camera's connect event is not held up. The check itself runs on
        /// the thread pool.
        /// </summary>
        private Task OnConnected(object sender, EventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try { await CheckOnceAsync().ConfigureAwait(false); }
                catch (Exception ex) { Logger.Warning("NightFront: the transit setpoint restore after a NINA restart failed: " + ex.Message); }
            });
            return Task.CompletedTask;
        }

        /// <returns>True when nothing is left pending.</returns>
        internal async Task<bool> CheckOnceAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                List<(string Id, string Name)> snapshot;
                // Works on a copy so items can be removed while iterating, and so TryRestoreAsync
                // can await without holding the pending lock.
                lock (pending) snapshot = pending.ToList();

                var now = utcNow();
                // Once the observing night has moved on, every remaining item is given up with a
                // warning. Returning true also ends the poll loop.
                if (NightFrontMetadataPaths.ObservingNight(NightFrontUtc.AsUtc(now)).Date != tonight)
                {
                    foreach (var (id, name) in snapshot)
                    {
                        var held = false;
                        // Chooses the wording: held means the last check was blocked by a profile
                        // switch, otherwise the camera never became usable.
                        lock (pending) held = heldForProfile.Contains(id);
                        warn(held
                            ? "NightFront: " + (name ?? id) + ": NINA restarted during this transit and the camera's setpoint could not be put back before the night ended " +
                              "(the NINA profile was switched, and the restore waits for the profile the transit ran under). Check the cooler."
                            : "NightFront: " + (name ?? id) + ": NINA restarted during this transit and the camera's setpoint could not be put back before the night ended " +
                              "(the camera never connected after the window). Check the cooler.");
                    }
                    lock (pending) { pending.Clear(); heldForProfile.Clear(); }
                    return true;
                }

                foreach (var item in snapshot)
                {
                    // Items for which TryRestoreAsync returns false stay pending and are tried
                    // again on the next poll or connect.
                    if (await TryRestoreAsync(item.Id, now).ConfigureAwait(false))
                        lock (pending) pending.Remove(item);
                }

                lock (pending) return pending.Count == 0;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <returns>True when this item is dealt with (restored, or cannot ever be, and therefore dropped).</returns>
        private async Task<bool> TryRestoreAsync(string reservationId, DateTime now)
        {
            // Cooling state shared with the transit container, looked up by profile, reservation
            // and night.
            var state = NightFrontTransitContainer.SharedCoolingFor(profile, reservationId, tonight);
            double prior;
            int generation;
            string name;
            double? dark;
            lock (state)
            {
                var target = state.Decision?.RestoreTo;
                // With no restore flagged or no target recorded, there is nothing to do, so the
                // item is dropped.
                if (!state.RestorePending || target == null) return true;
                // The window has not ended yet, so the item is kept. A state without WindowEndUtc
                // is not held back by this check.
                if (state.WindowEndUtc is { } endsAt && now < NightFrontUtc.AsUtc(endsAt)) return false;
                // Values are copied under the state lock so later steps, including awaits, do not
                // hold it. The generation is handed back to ClearPending.
                prior = target.Value;
                generation = state.Generation;
                name = state.Name ?? reservationId;
                dark = state.DarkSetTemperatureC;
            }

            if (dark == null)
            {
                // Without the dark set's temperature the current setpoint cannot be checked, so it is left
                // alone and the user is told.
                state.ClearPending(generation);
                lock (state) state.CarriedAcrossRestart = false;
                Logger.Info(
                    $"NightFront: {name}: NINA restarted during this transit tonight, but the stored state does not say the dark set's temperature, so the camera's setpoint " +
                    $"could not be checked and was left as it is (it was {NightFrontTransitCooling.Format(prior)} °C before the transit).");
                return true;
            }

            // A quick check outside the lock; it is repeated below under RunStartLock.
            if (OtherProfileActive(reservationId)) return false;
            if (anyTransitRunning()) return false;

            Task<bool> wait = null;
            var restoring = false;
            string skippedBecause = null;
            string warning;
            try
            {
                // Reading the camera and starting the restore happen inside this lock, so they
                // form one step together with the rechecks.
                lock (NightFrontTransitContainer.RunStartLock)
                {
                    // Rechecked under the lock a starting container takes.
                    if (OtherProfileActive(reservationId)) return false;
                    if (anyTransitRunning()) return false;

                    // A null camera or a null info object counts as not connected.
                    var info = camera?.GetInfo();
                    if (info == null || !info.Connected)
                    {
                        if (!waitingForCameraSaid)
                        {
                            waitingForCameraSaid = true;
                            Logger.Info(
                                $"NightFront: {name}: waiting for the camera to connect to put its setpoint back to {NightFrontTransitCooling.Format(prior)} °C.");
                        }
                        return false;
                    }

                    var on = info.CoolerOn;
                    var setpoint = info.TemperatureSetPoint;
                    // With the cooler on but no finite setpoint, there is no reading to compare
                    // yet, so the item is kept for a later check.
                    if (on && !double.IsFinite(setpoint))
                        return false; // no reading yet

                    // If the cooler is off, or its setpoint is at least SetpointTolerance away
                    // from the dark set's temperature, the current setting is left in place and
                    // the item is dropped.
                    if (!on || Math.Abs(setpoint - dark.Value) >= NightFrontTransitCooling.SetpointTolerance)
                    {
                        // The setpoint is no longer the dark set's, so it is not forced back.
                        skippedBecause = on
                            ? "set to " + NightFrontTransitCooling.Format(setpoint) + " °C"
                            : "with its cooler off";
                    }
                    else
                    {
                        // Marks that a restore has begun, so an exception after this point is
                        // reported as a failed restore rather than retried.
                        restoring = true;
                        // The restore is started under the lock but awaited outside it, so the
                        // lock is not held while the camera settles.
                        wait = NightFrontTransitContainer.StartSetpointRestore(camera, prior);
                    }
                }

                if (skippedBecause != null)
                {
                    state.ClearPending(generation);
                    lock (state) state.CarriedAcrossRestart = false;
                    Logger.Info(
                        $"NightFront: {name}: NINA restarted during this transit tonight; the camera is now {skippedBecause}, not at the dark set's {NightFrontTransitCooling.Format(dark.Value)} °C, " +
                        $"so its setpoint was left as it is (it was {NightFrontTransitCooling.Format(prior)} °C before the transit).");
                    return true;
                }

                // A null result is treated as success. Any text is reported through WarnRestore.
                warning = await NightFrontTransitContainer.AwaitSetpointRestoreAsync(wait, restoreTimeout).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // An exception before a restore began, such as while reading the camera, keeps the
                // item pending so it is tried again.
                if (!restoring) return false;
                warning = e.Message;
            }

            if (warning != null)
            {
                NightFrontTransitContainer.WarnRestore(name, prior, warning);
                // A failed restore is reported once and dropped, not retried.
                return true;
            }

            state.ClearPending(generation);
            // When AnnounceRestartRestore returns false, the success is logged here instead.
            if (!NightFrontTransitContainer.AnnounceRestartRestore(state, name, prior))
                Logger.Info($"NightFront: {name}: the camera's setpoint was put back to {NightFrontTransitCooling.Format(prior)} °C after NINA restarted.");
            return true;
        }

        private bool OtherProfileActive(string reservationId)
        {
            // A restore waits for the profile the transit ran under.
            var other = !string.IsNullOrEmpty(profile) && NightFrontTransitNightStore.ProfileId != profile;
            lock (pending)
            {
                // Keeps heldForProfile in step with the latest result, so the night-end warning
                // names the right cause.
                if (other) heldForProfile.Add(reservationId);
                else heldForProfile.Remove(reservationId);
            }
            return other;
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (disposed) return;
            disposed = true;
            // Ends the poll loop's delay. A CheckOnceAsync already in progress still runs to its
            // end.
            stop.Cancel();
            if (subscribed)
            {
                // Errors while detaching are ignored so Dispose itself does not throw here.
                try { camera.Connected -= OnConnected; }
                catch (Exception) { }
            }
        }
    }
}
