namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// One target of the loaded plan, as a light frame is matched to it: the plan's target id and
    /// the target name the frame carries.
    /// </summary>
    internal sealed class NightFrontPlanTargetRow {
        public NightFrontPlanTargetRow(string targetId, string name) {
            TargetId = targetId;
            Name = name;
        }

        /// <summary>The NightFront target id the plan gave this target; null when it gave none.</summary>
        public string TargetId { get; }

        public string Name { get; }
    }
}
