/*
 * Watches every exposure tracked for the imported plan's deep-sky containers, skipping transit
 * containers. When one of them finishes as a LIGHT frame, it builds a calibration requirement from
 * that segment's settings and the current rotation angle, then passes it to
 * NightFrontMetadataStore.RecordLight. A static field holds the recorder constructed last. Any
 * other recorder unsubscribes from all its exposures at its next event instead of recording.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using NINA.Core.Enum;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Imaging;
using RenvaLix.NINA.Nightfront.Sequencer;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Writes the live metadata of an applied plan's lights: as each light frame finishes, its
    /// target's filters and measured rotation angle, and the flats it needs (filter, rotator
    /// angle, readout mode, binning, gain and offset). Only the recorder of the plan applied last
    /// is active; an older one lets go of its exposures at their next change.
    /// </summary>
    internal sealed class NightFrontMetadataRecorder {
        /// <summary>
        /// Written with Volatile.Write in the constructor, so each new recorder replaces the
        /// previous one here; IsActive compares against it.
        /// </summary>
        private static NightFrontMetadataRecorder active;

        private readonly IRotatorMediator rotatorMediator;
        private readonly ICameraMediator cameraMediator;
        private readonly IProfileService profileService;
        private readonly string livePath;
        /// <summary>
        /// Keeps each exposure with the exact delegate added to it, because Detach can unsubscribe
        /// only with that same delegate.
        /// </summary>
        private readonly List<(TakeExposure Exposure, PropertyChangedEventHandler Handler)> listening = new List<(TakeExposure, PropertyChangedEventHandler)>();
        /// <summary>
        /// Keys of requirements whose write succeeded. A key is added only when RecordLight returns
        /// true, so after a failed write the same key is tried again at the next finished light.
        /// </summary>
        private readonly HashSet<string> recorded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public NightFrontMetadataRecorder(IEnumerable<ISequenceItem> imported, IRotatorMediator rotatorMediator, ICameraMediator cameraMediator,
            IProfileService profileService, string sourcePlanFileName, string livePath) {
            this.rotatorMediator = rotatorMediator;
            this.cameraMediator = cameraMediator;
            this.profileService = profileService;
            this.livePath = livePath;
            // Set before subscribing, so this recorder is active when its first events arrive.
            Volatile.Write(ref active, this);
            NightFrontSequenceTreeWalker.ForEachDeepSkyObjectContainer(imported ?? Enumerable.Empty<ISequenceItem>(), target => {
                if (target is NightFrontTransitContainer) {
                    return;
                }
                // Uses the target's name, or the container's name when the target name is blank.
                var name = string.IsNullOrWhiteSpace(target.Target?.TargetName) ? target.Name : target.Target.TargetName;
                foreach (var segment in NightFrontCollectedRecorder.TrackerFor(target, name).Segments) {
                    // The lambda captures this segment, so one handler per exposure knows which
                    // filter, gain and offset it is for.
                    PropertyChangedEventHandler handler = (sender, e) => OnExposureChanged(target, name, segment, e);
                    segment.Exposure.PropertyChanged += handler;
                    listening.Add((segment.Exposure, handler));
                }
            });
            Logger.Debug($"NightFront: recording the lights of '{sourcePlanFileName}' in '{livePath}'.");
        }

        /// <summary>Whether this is the recorder of the plan applied last.</summary>
        internal bool IsActive => ReferenceEquals(Volatile.Read(ref active), this);

        private void OnExposureChanged(IDeepSkyObjectContainer target, string name, NightFrontCollectedRecorder.Segment segment, PropertyChangedEventArgs e) {
            // An inactive recorder drops its subscriptions to all its exposures, not only the one
            // that changed.
            if (!IsActive) {
                Detach();
                return;
            }
            if (e.PropertyName != nameof(ISequenceItem.Status) || segment.Exposure.Status != SequenceEntityStatus.FINISHED
                || !string.Equals(segment.Exposure.ImageType, "LIGHT", StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            try {
                var rotator = rotatorMediator?.GetInfo();
                var connected = rotator is { Connected: true };
                // Angle priority: a fixed-angle rig's value first, then a connected rotator's
                // mechanical position, then the target's position angle, then 0.
                var angle = NightFrontRotatorAngles.FixedAngleRig(profileService, rotatorMediator, out var fixedAngle) && fixedAngle.HasValue
                    ? fixedAngle.Value
                    : connected ? rotator.MechanicalPosition : target.Target?.PositionAngle ?? 0;
                var requirement = new NightFrontCalibrationRequirement {
                    Id = Guid.NewGuid(),
                    Filter = segment.Filter,
                    RotationAngle = angle,
                    ReadoutMode = (short?)segment.ReadoutMode ?? ReadoutModeNow(),
                    Binning = segment.Exposure.Binning?.X,
                    Gain = segment.Gain,
                    Offset = segment.Offset,
                    DateAdded = DateTime.UtcNow,
                };
                // Rounding to one decimal makes 120.04 and 119.96 both 120.0, so they share a key.
                // Null parts join as empty strings.
                var key = string.Join("|", name, requirement.Filter, Math.Round(angle, 1), requirement.ReadoutMode, requirement.Binning, requirement.Gain, requirement.Offset);
                if (recorded.Contains(key)) {
                    return;
                }
                // The measured angle is the rotator's Position, and null when no rotator is
                // connected.
                if (NightFrontMetadataStore.RecordLight(livePath, name, connected ? rotator.Position : null, requirement,
                        NightFrontRotatorAngles.RangeSpanDegrees(profileService))) {
                    recorded.Add(key);
                }
            } catch (Exception ex) {
                // Any failure is logged and not recorded, so the same requirement is tried again
                // when a later light finishes.
                Logger.Warning($"NightFront: could not record the flats '{name}' needs: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the connected camera's mode, otherwise the active profile's.
        /// </summary>
        private short? ReadoutModeNow() {
            var camera = cameraMediator?.GetInfo();
            return camera is { Connected: true } ? camera.ReadoutModeForNormalImages : profileService?.ActiveProfile?.CameraSettings?.ReadoutModeForNormalImages;
        }

        private void Detach() {
            lock (listening) {
                foreach (var (exposure, handler) in listening) {
                    exposure.PropertyChanged -= handler;
                }
                // Emptying the list means a later call has nothing left to remove.
                listening.Clear();
            }
        }
    }
}
