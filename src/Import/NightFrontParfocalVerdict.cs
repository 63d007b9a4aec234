namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Only Confirmed means the pair agrees; every other verdict means no agreement was shown, and
    /// only PairOutsideTolerance is an actual disagreement.
    /// </summary>
    public enum NightFrontParfocalVerdict {
        /// <summary>
        /// The focal shift is independent of the substitution and within tolerance.
        /// </summary>
        Confirmed,

        /// <summary>
        /// Not comparable until the motor's step size has been measured.
        /// </summary>
        StepSizeUnknown,

        /// <summary>
        /// Fewer than two members of a chain carry a bracket report, so there is
        /// no within-chain pair to compare.
        /// </summary>
        TooFewMembers,

        /// <summary>
        /// A member of the chain carries no bracket report at all, so its position
        /// is unknown rather than evidence.
        /// </summary>
        MemberWithoutBrackets,

        /// <summary>
        /// A pair's focal shift lies outside the tolerance.
        /// </summary>
        PairOutsideTolerance,
    }
}
