using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RenvaLix.NINA.Nightfront.Sequencer;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>One filter's unit of an exposure cycle: what it exposes and how many of one cycle's
    /// exposures it holds.</summary>
    internal sealed class NightFrontExposureCycleUnit {
        /// <summary>
        /// Filter is required by Parse, so any unit it produces is non-blank.
        /// </summary>
        public string Filter { get; init; }
        public int ExposureSeconds { get; init; }
        public int Gain { get; init; }
        public int Offset { get; init; }
        public int? ReadoutMode { get; init; }
        public int CountPerCycle { get; init; }
        /// <summary>
        /// Planned is allowed to be zero, but every other count must be at least one.
        /// </summary>
        public int Planned { get; init; }
    }

    /// <summary>
    /// One target's exposure cycle: one unit per filter, the order the cycle walks them in, the
    /// phase its body starts at, and its digest. Parse reads a cycle from its JSON form and CheckBody
    /// compares it with the exposures of the container holding it.
    /// </summary>
    internal sealed class NightFrontExposureCycle {

        /// <summary>The name of the property that holds a cycle's JSON.</summary>
        internal const string PropertyName = "NightFrontExposureCycle";

        /// <summary>The id of the target the cycle belongs to; null when none was recorded.</summary>
        public string? TargetId { get; private init; }

        /// <summary>The name of the target the cycle belongs to.</summary>
        public string? TargetName { get; private init; }

        /// <summary>The digest recorded with the cycle.</summary>
        public string? Digest { get; private init; }

        /// <summary>The index within Order of the cycle's first body position.</summary>
        public int StartPhase { get; private init; }

        /// <summary>The unit index of each exposure in the cycle's body.</summary>
        public IReadOnlyList<int> Pairs { get; private init; }
        /// <summary>
        /// Pairs and Order hold indexes into this list, and Parse checks every pair index against
        /// its bounds.
        /// </summary>
        public IReadOnlyList<NightFrontExposureCycleUnit> Units { get; private init; }

        /// <summary>The unit index of each position of one cycle.</summary>
        public IReadOnlyList<int> Order { get; private init; }

        /// <summary>
        /// Order holds one entry per exposure in a full cycle.
        /// </summary>
        public int Length => Order.Count;

        /// <summary>The cycle order index of the body at a declared pair position.</summary>
        public int PhaseOfPair(int pairIndex) => Length == 0 ? 0 : (StartPhase + pairIndex) % Length;

        /// <summary>The cycle's JSON as parsed, without indentation.</summary>
        public string? Json { get; private init; }

        // Parses a cycle from its JSON form; null when the token is not one (why names the fault).
        internal static NightFrontExposureCycle? Parse(JToken token, out string? why) {
            why = null;
            try {
                // Every failure sets why and returns null, so the caller never gets a cycle that
                // is partly checked.
                if (token is not JObject obj) { why = "it is not an object"; return null; }
                var rawUnits = obj["Units"] as JArray;
                if (rawUnits is null || rawUnits.Count == 0) { why = "it has no units"; return null; }
                var units = new List<NightFrontExposureCycleUnit>();
                foreach (var rawUnit in rawUnits) {
                    var filter = Text(rawUnit["Filter"]);
                    var seconds = Whole(rawUnit["ExposureSeconds"]);
                    var gain = Whole(rawUnit["Gain"]);
                    var offset = Whole(rawUnit["Offset"]);
                    var count = Whole(rawUnit["CountPerCycle"]);
                    var planned = Whole(rawUnit["Planned"]);
                    var readout = rawUnit["ReadoutMode"];
                    if (string.IsNullOrWhiteSpace(filter)) { why = "a unit has no filter"; return null; }
                    // Zero, negative and non-integer lengths are rejected, and 30.0 counts as
                    // non-integer because Whole only accepts integer tokens.
                    if (seconds is null or < 1) { why = $"its {filter} unit has no whole sub length"; return null; }
                    if (gain is null || offset is null) { why = $"its {filter} unit has no gain or offset"; return null; }
                    if (count is null or < 1) { why = $"its {filter} unit has no count per cycle"; return null; }
                    if (planned is null or < 0) { why = $"its {filter} unit has no planned count"; return null; }
                    // A missing or null readout mode means none; any other value must be a whole number.
                    int? readoutMode = null;
                    if (readout is not null && readout.Type != JTokenType.Null) {
                        if (Whole(readout) is not int mode) { why = $"its {filter} unit's readout mode is not a whole number"; return null; }
                        readoutMode = mode;
                    }
                    units.Add(new NightFrontExposureCycleUnit { Filter = filter, ExposureSeconds = seconds.Value, Gain = gain.Value, Offset = offset.Value, ReadoutMode = readoutMode, CountPerCycle = count.Value, Planned = planned.Value });
                }
                // The order is derived from the units' counts, not read from the JSON, so the body
                // is checked against the counts.
                var order = NightFrontLastTargetContinuation.CycleOrder(units.Select(u => u.CountPerCycle).ToList());
                // StartPhase must index into the derived order, which also keeps PhaseOfPair
                // within range.
                if (Whole(obj["StartPhase"]) is not { } start || start < 0 || start >= order.Count) { why = "its start phase is not one of the cycle's"; return null; }
                if (obj["Pairs"] is not JArray rawPairs) { why = "it has no pairs"; return null; }
                var pairs = new List<int>();
                foreach (var rawPair in rawPairs) {
                    if (Whole(rawPair) is not int pair || pair < 0 || pair >= units.Count) { why = "a pair names no unit"; return null; }
                    pairs.Add(pair);
                }
                if (pairs.Count != order.Count) { why = $"its body holds {pairs.Count} pairs, not one cycle of {order.Count}"; return null; }
                // The body's pairs must be the cycle's order rotated to its start phase.
                for (int i = 0; i < pairs.Count; i++) {
                    // Example: with order [0,0,1] and start 1, the pairs must be [0,1,0].
                    if (pairs[i] != order[(start + i) % order.Count]) { why = "its pairs are not the cycle rotated to its start phase"; return null; }
                }
                // The digest is only stored here, never compared with ComputeDigest. A blank
                // TargetId becomes null while TargetName is kept as given.
                return new NightFrontExposureCycle { TargetId = NullIfBlank(Text(obj["TargetId"])), TargetName = Text(obj["TargetName"]), Digest = Text(obj["Digest"]), StartPhase = start, Pairs = pairs, Units = units, Order = order, Json = obj.ToString(Newtonsoft.Json.Formatting.None) };
            } catch (Exception e) {
                why = e.Message;
                return null;
            }
        }

        internal static NightFrontExposureCycle? Parse(string? json, out string? why) {
            if (string.IsNullOrWhiteSpace(json)) { why = "it is empty"; return null; }
            // JSON syntax errors are reported through why instead of being thrown.
            try { return Parse(JToken.Parse(json), out why); } catch (Exception e) { why = e.Message; return null; }
        }

        // The cycle's body against the container holding it: each exposure's filter and length must be
        // those of the unit its pair names, in order and in number.
        internal string? CheckBody(IReadOnlyList<(string Filter, double ExposureSeconds)> pairs) {
            // The count check also keeps Pairs[i] within range in the loop below.
            if (pairs.Count != Pairs.Count) { return $"its imaging container holds {pairs.Count} exposures, not the cycle's {Pairs.Count}"; }
            for (int i = 0; i < pairs.Count; i++) {
                var unit = Units[Pairs[i]];
                // Filter names are compared without regard to case, and lengths are allowed a 1e-6
                // s tolerance because the container holds doubles.
                if (!string.Equals(pairs[i].Filter, unit.Filter, StringComparison.OrdinalIgnoreCase) || Math.Abs(pairs[i].ExposureSeconds - unit.ExposureSeconds) > 1e-06) {
                    return $"exposure {i + 1} ({pairs[i].Filter} {pairs[i].ExposureSeconds.ToString(CultureInfo.InvariantCulture)} s) is not its unit's ({unit.Filter} {unit.ExposureSeconds} s)";
                }
            }
            return null;
        }

        // The first 16 hex digits of the SHA-256 over each unit's filter, length, gain, offset, readout
        // mode and count per cycle, joined with pipes and one line per unit.
        internal static string ComputeDigest(IEnumerable<NightFrontExposureCycleUnit> units) {
            // The target, the start phase and Planned are left out, so two cycles with the same
            // units share a digest. A missing readout mode gives an empty field, so the line ends
            // with "||count".
            var fingerprint = string.Join("\n", units.Select(u => string.Join("|", u.Filter, u.ExposureSeconds.ToString(CultureInfo.InvariantCulture), u.Gain.ToString(CultureInfo.InvariantCulture), u.Offset.ToString(CultureInfo.InvariantCulture), u.ReadoutMode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, u.CountPerCycle.ToString(CultureInfo.InvariantCulture))));
            // The 16 hex digits are the first 8 bytes of the hash, in lowercase.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))).ToLowerInvariant()[..16];
        }

        // A string token's text, else null.
        private static string? Text(JToken? token) => token is JValue { Type: JTokenType.String } value ? value.Value<string>() : null;

        private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

        // An integer token's value, else null; a value outside the Int32 range is null too.
        private static int? Whole(JToken? token) {
            // Floats and integer-looking strings are rejected, so 30.0 and "30" both give null.
            if (token is not JValue value || value.Type != JTokenType.Integer) { return null; }
            try {
                var raw = value.Value<long>();
                // Values that do not fit in an Int32 give null instead of wrapping around.
                return raw is < int.MinValue or > int.MaxValue ? null : (int?)raw;
            } catch (Exception) {
                return null;
            }
        }
    }
}
