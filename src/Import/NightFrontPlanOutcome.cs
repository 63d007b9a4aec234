/*
 * Chooses what to do with a plan result, checked in order: an unreadable result file fails; with
 * no result, a written plan file imports, else the legacy flag picks an empty container or
 * failure; NOTHING_TO_PLAN gives an empty container; a planned result imports only when the plan
 * file was written.
 */
namespace RenvaLix.NINA.Nightfront.Import {
    public static class NightFrontPlanOutcome {
        public static NightFrontPlanDisposition Decide(
            NightFrontPlanResult result,
            bool planFileWritten,
            bool allowLegacyNoResultContract,
            bool resultFileUnreadable) {
            if (resultFileUnreadable) return NightFrontPlanDisposition.Fail;
            if (result == null) {
                if (planFileWritten) return NightFrontPlanDisposition.Import;
                return allowLegacyNoResultContract
                    ? NightFrontPlanDisposition.EmptyContainer
                    : NightFrontPlanDisposition.Fail;
            }
            if (result.Status == "NOTHING_TO_PLAN")
                return NightFrontPlanDisposition.EmptyContainer;
            if (result.IsPlanned) {
                if (!planFileWritten) return NightFrontPlanDisposition.Fail;
                return NightFrontPlanDisposition.Import;
            }
            return NightFrontPlanDisposition.Fail;
        }
    }
}
