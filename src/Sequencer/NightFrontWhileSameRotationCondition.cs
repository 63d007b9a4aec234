/*
 * Loop condition that keeps running while the next outstanding calibration requirement asks for
 * the same rotator angle as when the loop began. The first Check records the peeked requirement's
 * angle as the baseline and continues. Later checks compare each newly peeked requirement against
 * that baseline, using the rotator's range. ResetProgress clears the baseline, so the next run
 * picks a fresh one.
 */
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.SequenceItem;
using Newtonsoft.Json;
using RenvaLix.NINA.Nightfront.Import;
using System.ComponentModel.Composition;

namespace RenvaLix.NINA.Nightfront.Sequencer {

    [ExportMetadata("Name", "NightFront While Same Rotation")]
    [ExportMetadata("Description", "Loops while the next outstanding calibration requirement's rotation angle stays within about a degree of the one this loop started with, respecting the rotator's configured range; stops the moment it doesn't.")]
    [ExportMetadata("Icon", "LoopSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceCondition))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontWhileSameRotationCondition : SequenceCondition {
        private readonly IProfileService profileService;
        private readonly IRotatorMediator rotatorMediator;
        /// <summary>
        /// Null until the first successful Check of a run, then fixed until ResetProgress. Example:
        /// the first peek returns 90, so later checks continue only while SameAngle accepts the
        /// peeked angle against 90.
        /// </summary>
        private double? baselineAngle = null;

        /// <summary>
        /// Builds without a rotator mediator by passing null on to the importing constructor.
        /// </summary>
        public NightFrontWhileSameRotationCondition(IProfileService profileService)
            : this(profileService, null) { }

        [ImportingConstructor]
        public NightFrontWhileSameRotationCondition(IProfileService profileService, IRotatorMediator rotatorMediator) {
            this.profileService = profileService;
            this.rotatorMediator = rotatorMediator;
        }

        /// <summary>
        /// Copies metadata and the injected services only, so the clone's baseline starts as null
        /// and it records its own on its first Check.
        /// </summary>
        private NightFrontWhileSameRotationCondition(NightFrontWhileSameRotationCondition copyMe)
            : this(copyMe.profileService, copyMe.rotatorMediator) {
            CopyMetaData(copyMe);
        }

        public override bool Check(ISequenceItem previousItem, ISequenceItem nextItem) {
            // Without a metadata file there is nothing to peek, so the loop ends.
            string metadataFile = NightFrontMetadataPaths.ResolveExistingMetadataPath(NightFrontFolders.DataFolder, out string problem);
            if (metadataFile == null) {
                return false;
            }
            // Uses the calibration-remains condition's check, so a write failure it reports for
            // this metadata file stops this loop too.
            if (NightFrontWhileCalibrationRemainsCondition.StopsForWriteFailure(metadataFile, nameof(NightFrontWhileSameRotationCondition))) {
                return false;
            }

            var filterOrder = NightFrontFilterOrder.Parse(Properties.Settings.Default.FlatFilterOrder);
            var rotatorRange = NightFrontRotatorAngles.RangeSpanDegrees(profileService);
            // Before a baseline exists this is null when handed to PeekNext; after that the
            // baseline angle is passed.
            double? angle = baselineAngle;
            // Fixed-angle rigs can't be turned, so the comparison uses the rig's own angle
            // — see NightFrontRotatorAngles.FixedAngleRig.
            if (NightFrontRotatorAngles.FixedAngleRig(profileService, rotatorMediator, out double? fixedAngle)) {
                // A fixed rig whose angle cannot be read stops the loop instead of using a guessed
                // angle.
                if (!fixedAngle.HasValue) {
                    return false;
                }
                angle = fixedAngle;
            }
            var next = NightFrontMetadataStore.PeekNext(metadataFile, filterOrder, angle, rotatorRange);
            if (next == null) {
                return false;
            }
            // On the first check of a run, the peeked requirement's angle becomes the baseline and
            // the loop always runs at least once.
            if (!baselineAngle.HasValue) {
                baselineAngle = next.RotationAngle;
                return true;
            }
            // Compares against the baseline, not the fixed-rig angle, and passes the rotator range
            // through to SameAngle.
            return NightFrontRotatorAngles.SameAngle(next.RotationAngle, baselineAngle.Value, rotatorRange);
        }

        public override void ResetProgress() {
            // Cleared before the base reset so the next run records a new baseline.
            baselineAngle = null;
            base.ResetProgress();
        }

        public override object Clone() => new NightFrontWhileSameRotationCondition(this);

        public override string ToString() => $"Category: {Category}, Condition: {nameof(NightFrontWhileSameRotationCondition)}";
    }
}
