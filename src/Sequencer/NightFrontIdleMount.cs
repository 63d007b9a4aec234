using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyTelescope;
using NINA.Sequencer.Container;
using NINA.Sequencer.DragDrop;
using NINA.Sequencer.SequenceItem;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Holds the mount while NightFront waits with no target: parks it, or stops its tracking, and undoes that before
    /// the next target.
    /// </summary>
    internal sealed class NightFrontIdleMount
    {
        // One NINA for the process, so one mount: a hold taken against one plugin instance is taken against all of
        // them, and a release undoes it for the lot.
        internal static readonly NightFrontIdleMount Shared = new NightFrontIdleMount();

        internal const string ActivityKind = "mount";

        /// <summary>
        /// One hold or release at a time: the state checks and the mount commands inside them must
        /// not interleave with another caller's.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly object sync = new object();
        /// <summary>
        /// Keys are a reason and the observing night it was noted on; entries from earlier nights
        /// are dropped whenever a new one is added, so the set stays within one night.
        /// </summary>
        private readonly HashSet<(string Reason, DateTime Night)> noted = new HashSet<(string, DateTime)>();

        // What NightFront has done to this mount and not undone. The release must undo exactly this and no more: a
        // mount NightFront merely found at home, or merely found at rest, is not one it parked or stopped, and is
        // left as it is.
        private volatile HeldKind held = HeldKind.None;
        /// <summary>
        /// Set once the unsafe skip on release has been said, so a release retried while unsafe
        /// stays quiet; cleared by each new hold.
        /// </summary>
        private bool unsafeSkipNoted;
        private int holds;

        public NightFrontIdleMount()
        {
        }

        internal enum HeldKind
        {
            None,
            Parked,
            TrackingStopped
        }

        /// <summary>What NightFront holds, or <see cref="HeldKind.None"/>.</summary>
        internal HeldKind Held => held;

        /// <summary>Whether NightFront holds the mount now.</summary>
        internal bool IsHeld => held != HeldKind.None;

        /// <summary>How many holds were taken.</summary>
        internal int Holds => Volatile.Read(ref holds);

        /// <summary>
        /// Whether a wait this length holds the mount: never when the mode keeps tracking, and otherwise only when the
        /// wait outlasts the minimum by the release lead.
        /// </summary>
        internal static bool DatedWaitHolds(string mode, TimeSpan minimum, TimeSpan remaining) =>
            NightFrontIdleMountMode.Canonicalize(mode) != "Keep tracking" &&
            remaining >= minimum + NightFrontIdleMountMode.ReleaseLead;

        /// <summary>
        /// Holds the mount: parks it, or stops its tracking, as the mode says.
        ///
        /// <para>
        /// Refused, and says nothing more, when the mode keeps tracking, the hold already failed tonight, safety reads
        /// unsafe, or the mount is already parked or already stopped. Said once a night when the mount is not
        /// connected, cannot park, or cannot stop tracking. A hold that failed is warned about and not tried again
        /// tonight. A mount already held is taken for what it is.
        /// </para>
        /// </summary>
        internal async Task<bool> HoldAsync(NightFrontIdleMountServices services, string reason, IProgress<global::NINA.Core.Model.ApplicationStatus> progress, CancellationToken token)
        {
            if (services is null)
            {
                return false;
            }

            var mode = services.ModeNow();
            // A hold already taken is still let through here, so a switch to keeping tracking does
            // not strand a mount NightFront holds without the reassert path.
            if (mode == "Keep tracking" && !IsHeld)
            {
                return false;
            }

            // Checked before the gate so a hold that failed tonight costs no wait; a mount already
            // held skips the check, since it is returned as held below.
            if (!IsHeld && FailedTonight(services, mode))
            {
                return false;
            }

            await gate.WaitAsync(token);
            try
            {
                // Re-read under the gate: another caller may have taken the hold while this one
                // waited.
                if (IsHeld)
                {
                    if (mode == "Stop tracking")
                    {
                        // Only a tracking stop is asserted again on each held pass; a park is not
                        // repeated.
                        Reassert(services);
                    }

                    return true;
                }

                // Refused silently while unsafe, unlike the not-connected and cannot-park cases,
                // which are said once a night.
                if (services.Unsafe())
                {
                    return false;
                }

                var telescope = services.Telescope;
                var info = ReadInfo(telescope);
                if (info is null || !info.Connected)
                {
                    NoteOnce(services, "not-connected",
                        $"'{mode}' is set, but the mount is not connected, so nothing is sent to it while NightFront waits with no target");
                    return false;
                }

                // A mount found parked was not parked by NightFront, so nothing is recorded and
                // the release leaves it alone.
                if (info.AtPark)
                {
                    return false;
                }

                if (mode == "Park")
                {
                    if (!info.CanPark)
                    {
                        NoteOnce(services, "cannot-park",
                            "this mount cannot park, so it keeps tracking while NightFront waits with no target");
                        return false;
                    }

                    // Guiding is stopped first so the guider does not keep correcting a mount that
                    // is parking or no longer tracking.
                    await StopGuidingAsync(services, token);

                    // Both kinds of failure are kept rather than thrown here, so the mount's state
                    // is read back before anything leaves this method.
                    Exception failure = null;
                    OperationCanceledException cancelled = null;
                    bool parked;
                    try
                    {
                        parked = await telescope.ParkTelescope(progress, token);
                    }
                    catch (OperationCanceledException ex)
                    {
                        parked = false;
                        cancelled = ex;
                    }
                    catch (Exception ex)
                    {
                        parked = false;
                        failure = ex;
                    }

                    // A park that did not report success is read back: a mount that reads parked is recorded as held
                    // all the same, so that the release undoes it.
                    bool confirmed = parked;
                    TelescopeInfo after = null;
                    if (!parked)
                    {
                        after = ReadInfo(telescope);
                        confirmed = after is not null && after.Connected && after.AtPark;
                    }

                    if (confirmed)
                    {
                        held = HeldKind.Parked;
                        unsafeSkipNoted = false;
                        Interlocked.Increment(ref holds);
                        Say(parked
                            ? $"parked the mount {reason}"
                            : $"parked the mount {reason} (NINA's park did not report success, but the mount reads parked)");
                    }

                    // Only after the state is known, so a park that completed just as the wait was released, or just
                    // after the sequence was stopped, is put where it can be undone instead of left behind untracked.
                    if (cancelled is not null)
                    {
                        // Rethrows the original cancellation with its stack trace, now that any
                        // park that did complete is recorded.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cancelled).Throw();
                    }

                    // A cancellation that arrived without the park throwing still ends the hold
                    // here; a confirmed park stays recorded for release.
                    token.ThrowIfCancellationRequested();

                    if (confirmed)
                    {
                        return true;
                    }

                    // Recorded against the mode, so later waits tonight return early at the
                    // failed-tonight check instead of parking again.
                    NoteFailed(services, mode);
                    var why = failure is not null ? $" ({failure.Message})" : string.Empty;
                    Warn(after is not null && after.Connected && after.TrackingEnabled
                        ? $"could not park the mount{why}; it keeps tracking tonight"
                        : $"could not park the mount{why}; it is not parked, and is not tried again tonight");
                    return false;
                }

                if (!info.CanSetTrackingEnabled)
                {
                    NoteOnce(services, "cannot-stop-tracking",
                        "this mount cannot stop tracking, so it keeps tracking while NightFront waits with no target");
                    return false;
                }

                // The park branch returns on every path, so only the stop-tracking mode gets this
                // far.
                if (!info.TrackingEnabled)
                {
                    // Already stopped; NightFront found it so. Nothing was taken, so nothing is released.
                    return false;
                }

                await StopGuidingAsync(services, token);

                bool tracking;
                try
                {
                    tracking = telescope.SetTrackingEnabled(false);
                }
                catch (Exception ex)
                {
                    NoteFailed(services, mode);
                    Warn($"could not stop the mount's tracking ({ex.Message}); it keeps tracking tonight");
                    return false;
                }

                // SetTrackingEnabled is read here as reporting whether tracking is still on
                // afterwards; true means the stop did not take.
                if (tracking)
                {
                    NoteFailed(services, mode);
                    Warn("could not stop the mount's tracking; it keeps tracking tonight");
                    return false;
                }

                held = HeldKind.TrackingStopped;
                unsafeSkipNoted = false;
                Interlocked.Increment(ref holds);
                Say($"stopped the mount's tracking {reason}");
                return true;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Releases the mount ahead of the next target.
        ///
        /// <para>
        /// Unparks it and turns sidereal tracking on when NightFront parked it, or turns its tracking back on when
        /// NightFront stopped it. Nothing is sent while safety reads unsafe; a mount not connected is let go with a
        /// warning, and a mount stopped by NightFront but parked by something else is left parked.
        /// </para>
        /// </summary>
        internal async Task ReleaseAsync(NightFrontIdleMountServices services, string before,
            IProgress<global::NINA.Core.Model.ApplicationStatus> progress, CancellationToken token)
        {
            // A quick check before the gate; it is repeated under the gate, since a concurrent
            // release may clear the hold first.
            if (!IsHeld || services is null)
            {
                return;
            }

            await gate.WaitAsync(token);
            try
            {
                var kind = held;
                if (kind == HeldKind.None)
                {
                    return;
                }

                var target = string.IsNullOrWhiteSpace(before) ? "the next target" : before;

                // The hold is kept while unsafe, so a later release, once safety reads safe again,
                // still undoes it.
                if (services.Unsafe())
                {
                    if (!unsafeSkipNoted)
                    {
                        unsafeSkipNoted = true;
                        Say(kind == HeldKind.Parked
                            ? $"left the mount parked before {target}: the safety monitor reads unsafe"
                            : $"left the mount's tracking off before {target}: the safety monitor reads unsafe");
                    }

                    return;
                }

                var telescope = services.Telescope;
                var info = ReadInfo(telescope);
                if (info is null || !info.Connected)
                {
                    // Forgotten rather than kept, so a disconnected mount is warned about once and
                    // not chased on every later release.
                    held = HeldKind.None;
                    Warn(kind == HeldKind.Parked
                        ? $"could not unpark the mount before {target}: it is not connected"
                        : $"could not turn the mount's tracking back on before {target}: it is not connected");
                    return;
                }

                if (kind == HeldKind.Parked)
                {
                    if (!info.AtPark)
                    {
                        // Unparked by something else while the wait lasted; only its tracking is turned back on.
                        held = HeldKind.None;
                        if (TrackingOn(telescope, sidereal: true))
                        {
                            Logger.Info($"NightFront: the mount was already unparked before {target}; turned sidereal tracking on.");
                            return;
                        }

                        Warn($"the mount was already unparked before {target}, but could not turn sidereal tracking on");
                        return;
                    }

                    bool unparked;
                    try
                    {
                        // Cancellation propagates with the hold still recorded, so a later release
                        // can try the unpark again.
                        unparked = await telescope.UnparkTelescope(progress, token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        held = HeldKind.None;
                        Warn($"could not unpark the mount before {target} ({ex.Message}); its slew will fail until the mount is unparked");
                        return;
                    }

                    token.ThrowIfCancellationRequested();

                    // Forgotten even when the unpark failed, so a refused mount is said about once and tried nowhere
                    // again until it is parked again.
                    held = HeldKind.None;
                    if (!unparked)
                    {
                        Warn($"could not unpark the mount before {target}; its slew will fail until the mount is unparked");
                        return;
                    }

                    if (!TrackingOn(telescope, sidereal: true))
                    {
                        Warn($"unparked the mount before {target}, but could not turn sidereal tracking on");
                        return;
                    }

                    Say($"unparked the mount and turned sidereal tracking on before {target}");
                    return;
                }

                held = HeldKind.None;
                if (info.AtPark)
                {
                    // NightFront held the mount's tracking off, but something else parked it while the wait lasted.
                    Logger.Info($"NightFront: the mount was parked by something else before {target}; left parked.");
                    return;
                }

                if (!TrackingOn(telescope, sidereal: false))
                {
                    Warn($"could not turn the mount's tracking back on before {target}");
                    return;
                }

                Say($"turned the mount's tracking back on before {target}");
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// The name of the target an item images: the nearest deep-sky container above it, short of NightFront's own
        /// container; its target's name, or otherwise the container's own name.
        ///
        /// <para>
        /// Nothing here touches the mount.
        /// </para>
        /// </summary>
        internal static string TargetNameOf(ISequenceItem item)
        {
            var node = item as ISequenceContainer ?? item?.Parent;
            // Depth is capped at 64, so a parent chain that loops or runs very deep ends with null
            // instead of hanging.
            for (var depth = 0; node is not null && depth < 64; depth++, node = node.Parent)
            {
                // Containers above NightFront's own container are not searched, so a target
                // outside it is never reported.
                if (node is NightFrontContainer)
                {
                    break;
                }

                if (node is IDeepSkyObjectContainer dso)
                {
                    var name = dso.Target?.TargetName;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        return name;
                    }

                    // A container with a blank target name falls back to its own name; if both are
                    // blank the search goes on upward.
                    if (!string.IsNullOrWhiteSpace(node.Name))
                    {
                        return node.Name;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Asserts the stop again when NightFront did the stopping, over a safe, connected mount that is not parked.
        /// </summary>
        private void Reassert(NightFrontIdleMountServices services)
        {
            if (held != HeldKind.TrackingStopped || services.Unsafe())
            {
                return;
            }

            var info = ReadInfo(services.Telescope);
            if (info is null || !info.Connected || info.AtPark)
            {
                return;
            }

            try
            {
                // True means tracking still reads on after the stop was asked for.
                if (services.Telescope.SetTrackingEnabled(false))
                {
                    Logger.Warning("NightFront: could not stop the mount's tracking again while waiting with no target.");
                }
                else
                {
                    Logger.Debug("NightFront: asserted the stop of the mount's tracking again while waiting with no target.");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"NightFront: could not stop the mount's tracking again ({ex.Message}).");
            }
        }

        private static TelescopeInfo ReadInfo(global::NINA.Equipment.Interfaces.Mediator.ITelescopeMediator telescope)
        {
            try
            {
                // Null when there is no mediator or GetInfo throws; every caller treats null as
                // not connected.
                return telescope?.GetInfo();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static async Task StopGuidingAsync(NightFrontIdleMountServices services, CancellationToken token)
        {
            if (services.Guider is null)
            {
                return;
            }

            try
            {
                await services.Guider.StopGuiding(token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warning($"NightFront: could not stop guiding before holding the mount ({ex.Message}).");
            }
        }

        private static bool TrackingOn(global::NINA.Equipment.Interfaces.Mediator.ITelescopeMediator telescope, bool sidereal)
        {
            try
            {
                // When the sidereal mode is set, tracking is taken as on; otherwise, or when not
                // asked for sidereal, tracking is enabled and that result is returned.
                if (sidereal && telescope.SetTrackingMode(global::NINA.Equipment.Interfaces.TrackingMode.Sidereal))
                {
                    return true;
                }

                return telescope.SetTrackingEnabled(true);
            }
            catch (Exception ex)
            {
                Logger.Warning($"NightFront: turning the mount's tracking on threw ({ex.Message}).");
                return false;
            }
        }

        private static void Say(string clause)
        {
            var sentence = Sentence(clause);
            Logger.Info($"NightFront: {sentence}");
            NightFrontActivityLog.Record(ActivityKind, "info", sentence);
        }

        private static void Warn(string clause)
        {
            var sentence = Sentence(clause);
            Logger.Warning($"NightFront: {sentence}");
            NightFrontNotify.Warning($"NightFront: {sentence}", ActivityKind);
        }

        private static DateTime NightOf(NightFrontIdleMountServices services)
        {
            try
            {
                // Keyed to the observing night, not the calendar date, so notes made before and
                // after local midnight in one session share a key; if that fails, the local date
                // is used.
                return NightFrontMetadataPaths.ObservingNight(services.UtcNow().ToLocalTime()).Date;
            }
            catch (Exception)
            {
                return DateTime.Now.Date;
            }
        }

        private static string FailedKey(string mode) => "failed:" + mode;

        /// <summary>Records that the wait's hold failed tonight, so it is not asked again; bounded to one night.</summary>
        private void NoteFailed(NightFrontIdleMountServices services, string mode)
        {
            var night = NightOf(services);
            lock (sync)
            {
                // Only earlier nights are purged; a note from tonight stays until the next night's
                // first note.
                noted.RemoveWhere(k => k.Night < night);
                noted.Add((FailedKey(mode), night));
            }
        }

        private bool FailedTonight(NightFrontIdleMountServices services, string mode)
        {
            var night = NightOf(services);
            lock (sync)
            {
                return noted.Contains((FailedKey(mode), night));
            }
        }

        /// <summary>A refusal said once a night, bounded to one night, so a held plan does not repeat it.</summary>
        private void NoteOnce(NightFrontIdleMountServices services, string reason, string clause)
        {
            var night = NightOf(services);
            lock (sync)
            {
                noted.RemoveWhere(k => k.Night < night);
                // Add returns false for a reason already noted tonight, and the repeat is then not
                // said.
                if (!noted.Add((reason, night)))
                {
                    return;
                }
            }

            // The message is built and logged outside the lock, so logging does not hold up other
            // callers.
            var message = Sentence(clause);
            Logger.Warning($"NightFront: {message} (said once a night).");
            NightFrontActivityLog.Record(ActivityKind, "warning", message);
        }

        private static string Sentence(string clause)
        {
            if (string.IsNullOrEmpty(clause))
            {
                return string.Empty;
            }

            // Capitalizes the first letter and ends the clause with a full stop, so "parked the
            // mount" becomes "Parked the mount.".
            var first = char.ToUpperInvariant(clause[0]);
            return first + clause.Substring(1) + ".";
        }
    }
}
