/*
 * Declares shared import types: a readout-mode default contract, two conditions-line type strings,
 * and enums for a plan's disposition and a tolerance rule.
 */
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    public interface INightFrontReadoutModeDefaults {
        /// <summary>
        /// Given the modes a plan states, returns the one mode to use.
        /// </summary>
        short Resolve(IReadOnlyCollection<short> statedModesInThisPlan);
    }

    public static class NightFrontConditionsLineTypes {
        public const string Sample = "sample";
        public const string Safety = "safety";
    }

    public enum NightFrontPlanDisposition {
        Import,
        EmptyContainer,
        Fail,
    }

    public enum NightFrontToleranceRule {
        None,
        Zeroed,
        Held,
    }
}
