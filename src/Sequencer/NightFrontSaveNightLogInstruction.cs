/*
 * Saves this NINA run's log, from the noon the night began up to now, as an excerpt file through a
 * sequence instruction. Execute reads the clock, folders, site, site line and version line from
 * injected providers, then runs the excerpt save on the thread pool. When that save yields an
 * excerpt path and a night start, it adds the Observing Conditions readings. The outcome goes to
 * NINA's log and the Activity Log, and into three status properties whose change notifications are
 * posted to the UI thread. The public constructor wires the host's real sources, the internal one
 * takes them directly, and Clone passes the same providers to a new instance.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using Newtonsoft.Json;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Profile.Interfaces;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Validations;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The night's own log export, placed last in the End area (after sky flats): it
    /// copies the current NINA run process's log from the noon the night began (the
    /// night begins with the post-noon recovery check, so the noon is its start) to
    /// now, into the closed excerpt file CurrentProcessExcerpt, in the nina-logs
    /// folder beside the NightFront config.
    /// </summary>
    [ExportMetadata("Name", "NightFront Save Night's Log")]
    [ExportMetadata("Description", "Saves this observing night's NINA log (from the noon the night began) as a closed excerpt in the nina-logs folder beside the NightFront config, so the NightFront app can analyze the whole night while NINA stays open. Put it last in your End area, after sky flats. Run after noon but before dusk, it still saves the night that just ended.")]
    [ExportMetadata("Icon", "NightFront_SVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceItem))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontSaveNightLogInstruction : SequenceItem
    {
        /// <summary>
        /// Every provider may be null, because each one is invoked through a null-conditional call.
        /// </summary>
        private readonly Func<string> dataFolderProvider;
        private readonly Func<string> ninaLogFolderProvider;
        private readonly Func<DateTime> clock;
        private readonly Func<NightFrontSite?> siteProvider;
        /// <summary>
        /// Passed to the excerpt save as it is, even when null; only the conditions step replaces
        /// null with the machine's local zone.
        /// </summary>
        private readonly TimeZoneInfo zone;
        private readonly Action<string> markerWriter;
        /// <summary>
        /// Handed unchanged to the excerpt save, which reports through FlushTimedOut whether the
        /// wait ran out.
        /// </summary>
        private readonly TimeSpan? flushWait;
        private readonly Func<string> siteLineProvider;
        private readonly Func<NightFrontConditionsRecorder> conditionsRecorderProvider;
        private readonly Func<string> versionLineProvider;

        /// <summary>
        /// Default marker writer for the host-built instance: each marker becomes a NightFront line
        /// in NINA's log.
        /// </summary>
        private static void LogMarker(string marker)
        {
            Logger.Info("NightFront: " + marker);
        }

        /// <summary>
        /// The instruction as the host builds it: the excerpt goes under the night-log base folder
        /// (the config's folder), cut from the host's own log folder at the noon the night began by
        /// the machine's clock, with the profile's site and site line, the registered conditions
        /// recorder and this plugin's version line.
        /// </summary>
        [ImportingConstructor]
        public NightFrontSaveNightLogInstruction(IProfileService profileService)
            : this(() => NightFrontFolders.NightLogBaseFolder,
                   NightFrontNightLogExcerpt.DefaultNinaLogFolder,
                   () => DateTime.Now,
                   () => SiteOf(profileService),
                   markerWriter: LogMarker,
                   siteLineProvider: () => NightFrontSiteNear.NightLogSiteLine(NightFrontSiteNear.ReadProfile(profileService)),
                   conditionsRecorderProvider: () => NightFrontConditionsRecorder.Current,
                   versionLineProvider: NightFrontNightLogExcerpt.PluginVersionLine)
        {
        }

        /// <summary>
        /// Stores each dependency unchanged; optional ones default to null and are handled where
        /// they are used.
        /// </summary>
        internal NightFrontSaveNightLogInstruction(
            Func<string> dataFolderProvider,
            Func<string> ninaLogFolderProvider,
            Func<DateTime> clock,
            Func<NightFrontSite?> siteProvider = null,
            TimeZoneInfo zone = null,
            Action<string> markerWriter = null,
            TimeSpan? flushWait = null,
            Func<string> siteLineProvider = null,
            Func<NightFrontConditionsRecorder> conditionsRecorderProvider = null,
            Func<string> versionLineProvider = null)
        {
            this.dataFolderProvider = dataFolderProvider;
            this.ninaLogFolderProvider = ninaLogFolderProvider;
            this.clock = clock;
            this.siteProvider = siteProvider;
            this.zone = zone;
            this.markerWriter = markerWriter;
            this.flushWait = flushWait;
            this.siteLineProvider = siteLineProvider;
            this.conditionsRecorderProvider = conditionsRecorderProvider;
            this.versionLineProvider = versionLineProvider;
        }

        /// <summary>
        /// The clone shares the original's provider delegates and zone, then copies its sequence
        /// metadata; the run status is not copied, so a clone starts as "Not yet run".
        /// </summary>
        private NightFrontSaveNightLogInstruction(NightFrontSaveNightLogInstruction copyMe)
            : this(copyMe.dataFolderProvider, copyMe.ninaLogFolderProvider, copyMe.clock,
                   copyMe.siteProvider, copyMe.zone, copyMe.markerWriter,
                   copyMe.flushWait, copyMe.siteLineProvider, copyMe.conditionsRecorderProvider,
                   copyMe.versionLineProvider)
        {
            CopyMetaData(copyMe);
        }

        /// <summary>
        /// Null until a run completes, then the result's Succeeded, which stays true when the flush
        /// wait timed out.
        /// </summary>
        private bool? lastRunSucceeded;

        public bool? LastRunSucceeded
        {
            get => lastRunSucceeded;
            private set
            {
                lastRunSucceeded = value;
                RaisePropertyChangedOnUIThread(nameof(LastRunSucceeded));
            }
        }

        private string statusMessage = "Not yet run";

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                statusMessage = value;
                RaisePropertyChangedOnUIThread(nameof(StatusMessage));
            }
        }

        private DateTime? lastRunTimestamp;

        public DateTime? LastRunTimestamp
        {
            get => lastRunTimestamp;
            private set
            {
                lastRunTimestamp = value;
                RaisePropertyChangedOnUIThread(nameof(LastRunTimestamp));
            }
        }

        /// <summary>
        /// The setters run inside Execute, possibly off the UI thread, so each notification is
        /// posted to the UI thread.
        /// </summary>
        private void RaisePropertyChangedOnUIThread(string propertyName)
        {
            NightFrontUiThread.Post(() => RaisePropertyChanged(propertyName));
        }

        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token)
        {
            // Read once before anything else, so the excerpt end, the conditions range and
            // LastRunTimestamp all use the same instant.
            var now = SafeNow();
            string dataFolder;
            string logFolder;
            NightFrontSite? site;
            string siteLine;
            string versionLine;
            NightFrontNightLogExcerpt.Result saved;
            try
            {
                progress?.Report(new ApplicationStatus { Status = "NightFront: saving the night's log" });
                // The folder providers are not guarded one by one: if either throws, the general
                // catch below turns it into a failed result.
                dataFolder = dataFolderProvider?.Invoke();
                logFolder = ninaLogFolderProvider?.Invoke();
                // A site, site line or version line provider that throws yields null, so the save
                // still runs without that detail.
                site = SafeSite();
                siteLine = SafeSiteLine();
                versionLine = SafeVersionLine();
                // The save and the conditions step run on the thread pool under the token, and the
                // awaited result becomes saved.
                saved = await Task.Run(() =>
                {
                    var result = NightFrontNightLogExcerpt.Save(dataFolder, logFolder, now, token,
                        site, zone, markerWriter, flushWait, siteLine, versionLine);
                    return WithConditions(result, now);
                }, token);
            }
            catch (OperationCanceledException)
            {
                // Rethrown after logging, so a cancelled run leaves the status properties and the
                // Activity Log untouched.
                Logger.Info("NightFront: saving the night's log was cancelled.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure becomes a failed result, so Execute returns normally and the
                // steps below report it.
                saved = new NightFrontNightLogExcerpt.Result
                {
                    Succeeded = false,
                    Message = "The night's log was not saved: " + NightFrontAtomicWrite.Describe(exception),
                };
            }

            // A log that was read but whose flush wait ran out did NOT cover the
            // whole night — that is a warning, never an honest success.
            var clean = saved.Succeeded && !saved.FlushTimedOut;
            // Example: Succeeded true with FlushTimedOut true gives clean false, so both logs show
            // a warning while LastRunSucceeded below is still true.
            if (clean)
            {
                Logger.Info("NightFront: " + saved.Message);
            }
            else
            {
                Logger.Warning("NightFront: " + saved.Message);
            }

            NightFrontActivityLog.Record(
                "night-log",
                clean ? "info" : "warning",
                saved.Message);

            // Takes Succeeded rather than clean, so a timed-out flush still counts as a run that
            // saved something.
            LastRunSucceeded = saved.Succeeded;
            StatusMessage = saved.Message;
            LastRunTimestamp = now;
        }

        /// <summary>
        /// Folds the night's Observing Conditions readings into a successful
        /// log save, beside the closed night excerpt CurrentProcessExcerpt.
        /// Never a night failure: a failed record is reported in the result's
        /// message and the log excerpt is unchanged.
        /// </summary>
        private NightFrontNightLogExcerpt.Result WithConditions(
            NightFrontNightLogExcerpt.Result saved,
            DateTime now)
        {
            // Conditions are only saved next to a real excerpt over a known night span; without
            // both, the result is returned unchanged.
            if (saved.CurrentProcessExcerpt == null ||
                !saved.NightStart.HasValue)
            {
                return saved;
            }

            NightFrontConditionsRecorder recorder;
            try
            {
                // A recorder provider that throws is treated the same as having no recorder.
                recorder = conditionsRecorderProvider?.Invoke();
            }
            catch
            {
                recorder = null;
            }

            if (recorder == null)
            {
                return saved;
            }

            // A null zone falls back to the machine's local zone, matching the DateTime.Now
            // fallback in SafeNow.
            var effectiveZone = zone ?? TimeZoneInfo.Local;
            // The recorder gets the excerpt path and the night's span from its start to now, both
            // converted to offset-aware values.
            var conditions = recorder.SaveBeside(
                saved.CurrentProcessExcerpt,
                InZone(saved.NightStart.Value, effectiveZone),
                InZone(now, effectiveZone));
            string suffix;
            // There are three outcomes: an error adds a warning suffix, a written path adds a
            // success suffix, and neither leaves the result unchanged.
            if (conditions.Error != null)
            {
                suffix = " The Observing Conditions readings were not saved: " +
                         NightFrontAtomicWrite.Describe(conditions.Error);
                Logger.Warning(
                    "NightFront: the Observing Conditions readings were not saved beside '" +
                    saved.CurrentProcessExcerpt + "': " +
                    NightFrontAtomicWrite.Describe(conditions.Error));
            }
            else if (conditions.Path != null)
            {
                suffix = " Observing Conditions readings saved.";
            }
            else
            {
                return saved;
            }

            // A new result copies every field and only extends Message, so a conditions error
            // never turns the log save into a failure.
            return new NightFrontNightLogExcerpt.Result
            {
                Succeeded = saved.Succeeded,
                Message = saved.Message + suffix,
                Written = saved.Written,
                FlushTimedOut = saved.FlushTimedOut,
                NightStart = saved.NightStart,
                CurrentProcessExcerpt = saved.CurrentProcessExcerpt,
            };
        }

        /// <summary>
        /// An observer-local wall-clock time as the file format's offset-aware
        /// value: the zone's offset in effect at that local instant.
        /// </summary>
        internal static DateTimeOffset InZone(DateTime local, TimeZoneInfo zone)
        {
            // An Unspecified kind makes GetUtcOffset treat the value as wall-clock time in the
            // zone rather than as UTC or machine-local time.
            var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            // Example: 22:00 local in a zone at +01:00 becomes 22:00+01:00; a night that spans a
            // daylight-saving change gets different offsets at its start and end.
            return new DateTimeOffset(unspecified, zone.GetUtcOffset(unspecified));
        }

        private NightFrontSite? SafeSite()
        {
            // The same guard is used for the site line and version line below: a throw becomes
            // null.
            try { return siteProvider?.Invoke(); }
            catch { return null; }
        }

        private string SafeSiteLine()
        {
            try { return siteLineProvider?.Invoke(); }
            catch { return null; }
        }

        private string SafeVersionLine()
        {
            try { return versionLineProvider?.Invoke(); }
            catch { return null; }
        }

        /// <summary>The observer site beside the exported log, from NINA's current
        /// profile; null when the profile has none.</summary>
        internal static NightFrontSite? SiteOf(IProfileService profileService)
        {
            // A profile without a location gives null; otherwise only the Site part of the
            // location is kept.
            var location = NightFrontSiteNear.ReadProfile(profileService);
            return location == null ? (NightFrontSite?)null : location.Value.Site;
        }

        private DateTime SafeNow()
        {
            // A null clock, or one that throws, falls back to the machine's DateTime.Now.
            try { return clock?.Invoke() ?? DateTime.Now; }
            catch { return DateTime.Now; }
        }

        public override object Clone()
        {
            // Goes through the copy constructor, so the clone keeps this instance's sources and
            // metadata.
            return new NightFrontSaveNightLogInstruction(this);
        }

        public override string ToString()
        {
            // Names the category and the instruction type, not its run status.
            return "Category: " + Category + ", Item: " + nameof(NightFrontSaveNightLogInstruction);
        }
    }
}
