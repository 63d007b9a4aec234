using System;
using System.Collections.Generic;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// Which targets' light frames go to the phone, read from the night's config targets and the
    /// image choice in the settings.
    /// </summary>
    internal sealed class NightFrontImageChoice {
        private readonly IReadOnlyList<NightFrontConfigTarget> targets;

        /// <param name="targets">The config's targets; null (a config that could not be read) is none.</param>
        public NightFrontImageChoice(IReadOnlyList<NightFrontConfigTarget> targets) {
            this.targets = targets ?? Array.Empty<NightFrontConfigTarget>();
        }

        /// <summary>
        /// The phone key a target is chosen under. Every panel of a mosaic shares its mosaic's key
        /// (<c>mosaic:</c> and the mosaic id, or its name when it has no id), so one choice covers
        /// the whole mosaic; any other target is keyed by its target id, or its name when it has no
        /// id.
        /// </summary>
        public static string ChoiceKey(NightFrontConfigTarget target) {
            if (target.IsMosaicPanel) {
                return "mosaic:" + (string.IsNullOrWhiteSpace(target.MosaicId) ? target.MosaicName : target.MosaicId).Trim();
            }
            return (string.IsNullOrWhiteSpace(target.TargetId) ? target.Name ?? string.Empty : target.TargetId).Trim();
        }

        /// <summary>
        /// Whether a frame of the plan target with this id and name may be sent. The config target is
        /// found by its id, else by its name ignoring case. Off sends nothing; all sends a target the
        /// config holds as active; these sends a target whose phone key is among the chosen keys. A
        /// target the config does not hold is never sent.
        /// </summary>
        public bool Allows(string mode, IReadOnlyCollection<string> chosenKeys, string targetId, string name) {
            var target = (string.IsNullOrWhiteSpace(targetId) ? null : targets.FirstOrDefault(t => string.Equals(t.TargetId, targetId, StringComparison.Ordinal)))
                ?? targets.FirstOrDefault(t => !string.IsNullOrWhiteSpace(name) && string.Equals(t.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (target == null) {
                return false;
            }
            switch (NightFrontImageModes.Canonicalize(mode)) {
                case NightFrontImageModes.AllActive:
                    return target.IsActive;
                case NightFrontImageModes.These:
                    return chosenKeys != null && chosenKeys.Contains(ChoiceKey(target));
                default:
                    return false;
            }
        }
    }
}
