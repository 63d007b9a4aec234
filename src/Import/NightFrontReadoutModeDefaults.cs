using Newtonsoft.Json;
using NINA.Equipment.Equipment.MyCamera;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Core.Utility;
using NINA.Profile.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The observation night's default readout mode. Reads the camera's LIVE
    /// setting when the camera is connected (else the profile's) and captures it,
    /// once per night, so a target the planner did not state a mode for can be
    /// classified against the exact default the mode-aware fit assumed.
    /// </summary>
    public class NightFrontReadoutModeDefaults : INightFrontReadoutModeDefaults {
        private readonly ICameraMediator cameraMediator;
        private readonly IProfileService profileService;
        private readonly Func<string> dataFolderProvider;
        private readonly Func<DateTime> now;

        public NightFrontReadoutModeDefaults(ICameraMediator cameraMediator, IProfileService profileService,
            Func<string> dataFolderProvider, Func<DateTime> now) {
            this.cameraMediator = cameraMediator;
            this.profileService = profileService;
            this.dataFolderProvider = dataFolderProvider;
            this.now = now;
        }

        /// <summary>
        /// The live value is read before the try block so that every fallback path can return it.
        /// </summary>
        public short Resolve(IReadOnlyCollection<short> statedModesInThisPlan) {
            var liveValue = ReadLiveValue();
            // A null stated set is treated as empty.
            var stated = statedModesInThisPlan ?? Array.Empty<short>();
            try {
                var dataFolder = dataFolderProvider?.Invoke();
                if (string.IsNullOrWhiteSpace(dataFolder)) {
                    // With no data folder nothing is frozen, so each call follows the camera's
                    // current setting.
                    return liveValue; // no data folder to persist to — fall back to live value
                }
                var path = NightFrontMetadataPaths.GetReadoutModeDefaultPath(dataFolder);
                var now = this.now();
                var night = NightFrontMetadataPaths.ObservingNight(now);
                // The stored night starts at local noon of the observing night's date, for example
                // 12:00 on that date.
                var nightStart = night.Date.AddHours(12);
                var existing = TryReadCapture(path, out var writtenUtc);
                // The frozen default is kept for the whole night; only when there is no capture for
                // tonight does the branch below capture from the live value.
                if (existing != null && IsTonights(existing.NightStart, writtenUtc, night, now)) {
                    // Honor the value already captured for this night: once set it
                    // must NOT re-evaluate mid-night, so a later import's different
                    // stated set cannot retroactively change an already-assumed
                    // default. Widening the stated set is the deliberate exception:
                    // a later import covering modes the earlier capture never saw
                    // must UNION them in. The default itself stays frozen: only the
                    // stated set widens.
                    var widened = new List<short>(existing.StatedModes);
                    foreach (var mode in stated) {
                        if (!widened.Contains(mode)) { widened.Add(mode); }
                    }
                    // The capture is rewritten even when nothing widened, which refreshes the
                    // file's write time used by IsTonights.
                    WriteCapture(path, nightStart, existing.DefaultMode, widened);
                    return existing.DefaultMode;
                }
                // no capture for this night yet — capture the current live value now
                WriteCapture(path, nightStart, liveValue, stated.Distinct().ToList());
                return liveValue;
            } catch (Exception ex) {
                Logger.Warning("NightFront: could not resolve/capture the readout-mode default: " + ex.Message);
                // Any failure falls back to the live value, so a broken capture file can never
                // block an import.
                return liveValue; // never throw across the equipment boundary
            }
        }

        private short ReadLiveValue() {
            try {
                var info = cameraMediator?.GetInfo();
                if (info != null && info.Connected) {
                    // A connected camera's setting overrides the profile's.
                    return info.ReadoutModeForNormalImages;
                }
                // When no profile value is available, 0 is assumed, the same fallback used on
                // error.
                return profileService?.ActiveProfile?.CameraSettings?.ReadoutModeForNormalImages ?? 0;
            } catch (Exception ex) {
                Logger.Warning("NightFront: could not read the live readout mode; assuming 0. " + ex.Message);
                return 0;
            }
        }

        private class ReadoutModeDefaultCapture {
            [JsonProperty("nightStart")] public DateTime NightStart { get; set; }
            [JsonProperty("defaultMode")] public short DefaultMode { get; set; }
            /// <summary>
            /// Defaults to empty, and a null read from the file is also replaced with an empty list
            /// in TryReadCapture.
            /// </summary>
            [JsonProperty("statedModes")] public List<short> StatedModes { get; set; } = new List<short>();
        }

        /// <summary>
        /// True iff the stored capture names the night that is in force now.
        /// A nightStart that is not local-kind compares its date with tonight's
        /// directly. A local-kind one is converted to the PC's calendar day and
        /// counts only when the capture file was written on or after tonight's
        /// start, matching either tonight's date or the PC's current night.
        /// </summary>
        internal static bool IsTonights(DateTime stored, DateTime? writtenUtc,
                NightFrontSiteNight.Night night, DateTime now) {
            if (stored.Kind != DateTimeKind.Local) {
                // Only the date is compared for non-local values, so any time of day on tonight's
                // date matches.
                return stored.Date == night.Date;
            }
            var calendarDay = NightFrontSiteNight.OnPc(stored.ToUniversalTime(),
                                                       DateTimeKind.Unspecified).Date;
            // Without a write time, or with one from before tonight's start, a local-kind capture
            // is treated as stale.
            if (writtenUtc.HasValue && NightFrontUtc.AsUtc(writtenUtc.Value) >= night.StartUtc) {
                return calendarDay == night.Date || calendarDay == NightFrontSiteNight.PcNight(now).Date;
            }
            return false;
        }

        private static ReadoutModeDefaultCapture TryReadCapture(string path, out DateTime? writtenUtc) {
            writtenUtc = null;
            // A missing file is the normal first-night case and logs nothing.
            if (!File.Exists(path)) { return null; }
            try {
                // The write time is read before parsing, so it stays set even when parsing then
                // fails.
                writtenUtc = File.GetLastWriteTimeUtc(path);
                var capture = JsonConvert.DeserializeObject<ReadoutModeDefaultCapture>(File.ReadAllText(path));
                if (capture != null && capture.StatedModes == null) {
                    // a null list tolerates only as EMPTY — never a fabricated member
                    capture.StatedModes = new List<short>();
                }
                return capture;
            } catch (Exception ex) {
                Logger.Warning($"NightFront: could not read the readout-mode default capture '{path}': {ex.Message}");
                return null;
            }
        }

        private static void WriteCapture(string path, DateTime nightStart, short defaultMode, List<short> statedModes) {
            var captureDoc = new ReadoutModeDefaultCapture {
                NightStart = nightStart, DefaultMode = defaultMode, StatedModes = statedModes ?? new List<short>()
            };
            // A failed write is logged but not thrown, so Resolve still returns its value and the
            // next call re-derives it.
            var ex = NightFrontAtomicWrite.TryWriteText(path, JsonConvert.SerializeObject(captureDoc, Formatting.Indented));
            if (ex != null) {
                Logger.Warning($"NightFront: could not write the readout-mode default capture " +
                               $"'{path}' ({ex.Message}). Tonight's default will be re-derived " +
                               $"from the camera on the next import.");
            }
        }
    }
}
