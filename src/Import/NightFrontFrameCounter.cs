using CommunityToolkit.Mvvm.ComponentModel;
using NINA.Core.Enum;
using NINA.Core.Utility;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.SequenceItem.Imaging;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Counts the frames an exposure has completed, from its loop's or its own property changes.
    /// </summary>
    internal sealed class NightFrontFrameCounter
    {
        /// <summary>
        /// Keyed weakly, so a counter lives only as long as its exposure and never keeps one alive;
        /// GetValue makes one counter per exposure.
        /// </summary>
        private static readonly ConditionalWeakTable<TakeExposure, NightFrontFrameCounter> Counters = new ConditionalWeakTable<TakeExposure, NightFrontFrameCounter>();

        private readonly object gate = new object();
        private readonly TakeExposure exposure;
        private readonly LoopCondition loop;

        private bool attached;
        private int lastIterations;
        private bool lastFinished;
        private int completed;
        private long lastCredit;
        private string lastCreditNight;
        /// <summary>
        /// Shared by all counters, so credit ticks are ordered across exposures, not just within
        /// one.
        /// </summary>
        private static long creditSequence;

        private NightFrontFrameCounter(TakeExposure exposure, LoopCondition loop)
        {
            this.exposure = exposure;
            this.loop = loop;
        }

        /// <summary>
        /// This exposure's counter, attached to it now if it is not already attached.
        /// </summary>
        internal static NightFrontFrameCounter For(TakeExposure exposure, LoopCondition loop)
        {
            // The loop passed on a later call is ignored once a counter exists; the first caller's
            // loop stays bound.
            var counter = Counters.GetValue(exposure, e => new NightFrontFrameCounter(e, loop));
            counter.Attach();
            return counter;
        }

        /// <summary>This exposure's counter, if anything has attached one. Reads nothing and changes nothing.</summary>
        internal static bool TryGet(TakeExposure exposure, out NightFrontFrameCounter counter)
        {
            return Counters.TryGetValue(exposure, out counter);
        }

        /// <summary>
        /// The night this moment is in, or null when there is no cursor to ask.
        /// </summary>
        private static string NightNow()
        {
            try
            {
                return NightFrontCycleCursors.Current.NightNow();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// The loop that counts this exposure's iterations, if any.
        internal LoopCondition Loop => loop;

        /// How many subs the session is holding right now.
        internal int Completed
        {
            get
            {
                lock (gate)
                {
                    return completed;
                }
            }
        }

        /// How many subs the plan asked for. 1 when there is no loop to ask.
        internal int Planned => loop == null ? 1 : Math.Max(loop.Iterations, 0);

        /// How many subs the session has completed, capped at how many the plan asked for.
        internal int CappedCompleted => Math.Min(Completed, Planned);

        /// The tick of this exposure's last credit, or 0 if it never had one.
        internal long LastCredit
        {
            get
            {
                lock (gate)
                {
                    return lastCredit;
                }
            }
        }

        /// The tick of this exposure's last credit if that credit was stamped with the given night, or 0.
        internal long LastCreditIn(string night)
        {
            lock (gate)
            {
                // A null night never matches, even against a credit stamped null.
                return night != null && lastCreditNight == night ? lastCredit : 0;
            }
        }

        private void Attach()
        {
            // Zero means no credit was given; StampNight and TellTheCursor both skip it.
            long credited = 0;

            lock (gate)
            {
                if (attached)
                {
                    return;
                }

                // Set before subscribing so a second For never adds the handler twice.
                attached = true;

                if (loop != null)
                {
                    loop.PropertyChanged += OnLoopChanged;
                    // Starts from the loop's current count, so iterations done before attaching
                    // are credited once here and not again by the handler.
                    lastIterations = Math.Max(loop.CompletedIterations, 0);
                    completed = lastIterations;

                    if (completed > 0)
                    {
                        lastCredit = credited = Interlocked.Increment(ref creditSequence);
                    }
                }
                else
                {
                    exposure.PropertyChanged += OnExposureChanged;
                    lastFinished = exposure.Status == SequenceEntityStatus.FINISHED;
                    completed = lastFinished ? 1 : 0;

                    if (completed > 0)
                    {
                        lastCredit = credited = Interlocked.Increment(ref creditSequence);
                    }
                }
            }

            // Read outside the gate so a slow or throwing cursor never holds the lock.
            StampNight(credited);
        }

        /// <summary>
        /// Stamps the given credit with the current night, outside the gate, unless a later
        /// credit has replaced it in the meantime. Returns the night that was read.
        /// </summary>
        private string StampNight(long credited)
        {
            if (credited <= 0)
            {
                return null;
            }

            var night = NightNow();

            lock (gate)
            {
                // A newer credit may have landed while the night was read; stamping it with this
                // older read would mislabel it.
                if (lastCredit == credited)
                {
                    lastCreditNight = night;
                }
            }

            return night;
        }

        private void OnLoopChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!NightFrontCollectedRecorder.CanChangeCount(e.PropertyName))
            {
                return;
            }

            long credited = 0;

            lock (gate)
            {
                // Negative counts read as zero, so a reset loop never lowers the baseline below
                // zero.
                var iterations = Math.Max(loop.CompletedIterations, 0);

                // Only iterations whose exposure finished are counted.
                if (iterations > lastIterations && exposure.Status == SequenceEntityStatus.FINISHED)
                {
                    // Several iterations can arrive in one change: from 2 to 5 adds 3 under a
                    // single credit tick.
                    completed += iterations - lastIterations;
                    lastCredit = credited = Interlocked.Increment(ref creditSequence);
                }

                // Updated even when nothing was credited, so a drop (say 5 to 0 on reset) followed
                // by a rise to 1 credits 1, not 0.
                lastIterations = iterations;
            }

            // StampNight runs before TellTheCursor, so the cursor gets the night that was read for
            // this credit, or null if it has been replaced.
            TellTheCursor(credited, StampNight(credited));
        }

        private void OnExposureChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!NightFrontCollectedRecorder.CanChangeCount(e.PropertyName))
            {
                return;
            }

            long credited = 0;

            lock (gate)
            {
                var finished = exposure.Status == SequenceEntityStatus.FINISHED;

                // Each transition into FINISHED counts once.
                if (finished && !lastFinished)
                {
                    completed++;
                    lastCredit = credited = Interlocked.Increment(ref creditSequence);
                }

                // Leaving FINISHED re-arms the count, so a rerun exposure is credited again when
                // it finishes.
                lastFinished = finished;
            }

            TellTheCursor(credited, StampNight(credited));
        }

        private void TellTheCursor(long credited, string night)
        {
            if (credited <= 0)
            {
                return;
            }

            try
            {
                NightFrontCycleCursors.Credited(exposure, credited, night);
            }
            catch (Exception ex)
            {
                // A cursor failure is logged and swallowed, so it never escapes into the
                // property-change notification.
                Logger.Warning($"NightFront: could not move the exposure cycle's cursor ({ex.Message}).");
            }
        }
    }
}
