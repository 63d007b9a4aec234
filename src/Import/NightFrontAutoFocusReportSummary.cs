/*
 * Holds one AutoFocus report's values in nullable fields, where null means the report gave no
 * value; IsEmpty tells whether any of the core values is present.
 */
namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// What an AutoFocus report carries, already reduced to one shape.
    /// </summary>
    public sealed class NightFrontAutoFocusReportSummary
    {
        public int? StarCountMin { get; set; }
        public int? StarCountMax { get; set; }
        public double? FitStdError { get; set; }
        public double? LooStdError { get; set; }
        public double? FinalHfr { get; set; }
        /// <summary>Duration in seconds.</summary>
        public double? DurationSec { get; set; }
        public string FitKind { get; set; }
        public double? FitA { get; set; }
        public double? FitB { get; set; }
        public double? FitC { get; set; }
        public double? FitD { get; set; }
        public double? FitRSquared { get; set; }
        /// <summary>
        /// FitA to FitD and FitRSquared are not checked, so a summary with only fit coefficients
        /// still counts as empty, while a FitKind alone makes it non-empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return StarCountMin == null && StarCountMax == null && FitStdError == null
                && LooStdError == null && FinalHfr == null && DurationSec == null && FitKind == null; }
        }
    }
}
