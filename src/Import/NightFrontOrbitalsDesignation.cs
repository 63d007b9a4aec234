using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Turns a moving object's name into its designation, and decides whether Orbitals resolves one
    /// name for one body.
    ///
    /// A lookup by a name must name a body with the same designation; other bodies may share its
    /// leading characters.
    /// </summary>
    public static class NightFrontOrbitalsDesignation {
        /// <summary>
        /// The values are plain ints rather than an enum; any other value makes DesignationOf
        /// return null.
        /// </summary>
        public const int Comet = 1;
        public const int NumberedAsteroid = 2;

        /// <summary>
        /// The designation a name carries: the number of a numbered asteroid, or the numbered,
        /// interstellar or provisional form of a comet (C/, P/, D/, X/, A/ and I/), with its fragment.
        /// Returns null for everything else.
        /// </summary>
        public static string DesignationOf(string name, int objectType) {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Runs of whitespace collapse to one space, so the regexes below can match a single
            // literal space.
            var normal = WhitespaceRegex.Replace(name.Trim(), " ");

            if (objectType == NumberedAsteroid) {
                // A provisional asteroid such as "2020 AB1" starts with digits and a space, so
                // without this check it would read as numbered asteroid "2020".
                if (ProvisionalAsteroidRegex.IsMatch(normal)) return null;
                var asteroid = NumberedAsteroidRegex.Match(normal);
                // Parsing drops leading zeros ("00433 Eros" gives "433"), and a number too large
                // for an int gives null.
                return asteroid.Success && int.TryParse(asteroid.Groups[1].Value, out var number)
                    ? number.ToString(CultureInfo.InvariantCulture)
                    : null;
            }
            if (objectType != Comet) return null;

            // Numbered comet NNNX/..., with an optional fragment -FRAG.
            var numbered = NumberedPeriodicRegex.Match(normal);
            if (numbered.Success) {
                // A number too large for an int makes the name carry no designation.
                if (!int.TryParse(numbered.Groups[1].Value, out var number)) return null;
                // The fragment may follow the number or end the name.
                var suffix = numbered.Groups[3].Success ? numbered.Groups[3].Value : null;
                if (suffix == null) {
                    var fragment = TrailingFragmentRegex.Match(numbered.Groups[4].Value);
                    if (fragment.Success) suffix = fragment.Groups[1].Value;
                }
                // "73P-B/Schwassmann-Wachmann" and "73P/Schwassmann-Wachmann-B" both give "73P-B".
                return $"{number}{numbered.Groups[2].Value}" + (suffix != null ? "-" + suffix : string.Empty);
            }

            var interstellar = InterstellarRegex.Match(normal);
            if (interstellar.Success) {
                if (!int.TryParse(interstellar.Groups[1].Value, out var number)) return null;
                return $"{number}I";
            }

            // Provisional comet X/YYYY LL..., with the fragment after the prefix or at the end.
            var provisional = ProvisionalRegex.Match(normal);
            // The fragment right after the prefix wins over one after the letters, and any text
            // after the designation is ignored.
            if (provisional.Success) {
                var suffix = provisional.Groups[2].Success ? provisional.Groups[2].Value
                    : provisional.Groups[5].Success ? provisional.Groups[5].Value
                    : null;
                // "C/ 2020 F3 (NEOWISE)" gives "C/2020 F3", with no space after the slash.
                return $"{provisional.Groups[1].Value}/{provisional.Groups[3].Value} {provisional.Groups[4].Value}"
                    + (suffix != null ? "-" + suffix : string.Empty);
            }
            return null;
        }

        // The search queries that find the names carrying a designation.
        public static IReadOnlyList<string> QueriesFor(string designation, int objectType) {
            if (string.IsNullOrEmpty(designation)) return Array.Empty<string>();
            // Numbered asteroid "433" is searched as "433/". Matching filters the hits afterwards,
            // so a query that also finds other bodies does no harm.
            if (objectType == NumberedAsteroid) return new[] { designation + "/" };

            var provisional = ProvisionalDesignationRegex.Match(designation);
            if (provisional.Success) {
                // A fragment is also looked for under the provisional form without its prefix.
                var yearAndLetters = provisional.Groups[1].Value;
                // Group 1 holds year and letters without the fragment, so "C/2019 Y4-B" is
                // searched as itself and as "/2019 Y4".
                return designation.IndexOf('-') >= 0 ? new[] { designation, "/" + yearAndLetters } : new[] { designation };
            }

            var dash = designation.IndexOf('-');
            var number = dash < 0 ? designation : designation.Substring(0, dash);
            // A designation that is neither provisional nor starts with a digit is searched as it
            // stands.
            if (number.Length == 0 || !char.IsDigit(number[0])) return new[] { designation };
            // "73P-B" is searched as "73P-B/" and "73P/", which also finds names that carry the
            // fragment at the end.
            return dash >= 0 ? new[] { designation + "/", number + "/" } : new[] { designation + "/" };
        }

        /// <summary>
        /// Null names are dropped and duplicates are kept once, in first-seen order. A null
        /// designation keeps the names that carry no designation.
        /// </summary>
        public static IReadOnlyList<string> Matching(IEnumerable<string> names, string designation, int objectType)
            => (names ?? Enumerable.Empty<string>())
                .Where(n => n != null && string.Equals(DesignationOf(n, objectType), designation, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal).ToList();

        /// <summary>
        /// Decides whether Orbitals resolves <paramref name="name"/>, and what was found by its
        /// designation when it does not. <paramref name="container"/> is searched for a field offering
        /// Orbitals' Search and Get for <paramref name="objectTypeEnum"/>; every step is one call on
        /// that search.
        /// </summary>
        public static Resolution Resolve(object container, Type objectTypeEnum, object objectTypeValue,
                                         int objectType, string name) {
            // The designation is worked out first so that every outcome, failures included,
            // reports it.
            var designation = DesignationOf(name, objectType);
            ListAccess access;
            // Reflection can throw while the fields are read, and that counts as a failed lookup
            // rather than an unsearchable list.
            try { access = ListAccess.Find(container, objectTypeEnum); } catch (Exception ex) { return Of(Outcome.LookupFailed, null, Unwrap(ex)); }
            // No field offers both Search and Get for this object type.
            if (access == null) return Of(Outcome.NotSearchable);
            try {
                // The list has to be loaded before any question is asked of it.
                access.WaitUntilLoaded?.Invoke(access.Target, null);
                IReadOnlyList<string> Search(string query) => access.SearchNames(objectTypeValue, query);

                // Orbitals resolves the name itself.
                IReadOnlyList<string> own;
                // The first search's hits are kept for the Get check below.
                if (WouldResolve(own = Search(name), Search, name)) return Of(Outcome.Exact);

                // When Search finds nothing, Orbitals' Get may still know the name.
                if (own.Count == 0 && access.Get.Invoke(access.Target, new[] { objectTypeValue, name }) != null)
                    return Of(Outcome.Exact);

                // Without a designation there is nothing to look for beyond the name itself.
                if (designation == null) return Of(Outcome.NoDesignation);
                // Hits from all queries are pooled before filtering, so a name two queries both
                // return counts once.
                var matches = Matching(QueriesFor(designation, objectType).SelectMany(Search).ToList(), designation, objectType);
                if (matches.Count == 0) return Of(Outcome.NoMatch);
                // Several distinct names with the designation are all reported, and none is
                // chosen.
                if (matches.Count > 1) return Of(Outcome.Ambiguous, matches);

                // The found name is reported; the names its own lookup also returns are the colliding ones.
                var found = matches[0];
                var hits = Search(found);
                // When the found name resolves on its own, nothing collides with it.
                var colliding = WouldResolve(hits, Search, found) ? Array.Empty<string>()
                    : hits.Where(n => !string.Equals(n, found, StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToArray();
                return new Resolution { Outcome = Outcome.Found, NameToSet = found, Designation = designation,
                                        Matches = matches, Colliding = colliding };
            } catch (Exception ex) { return Of(Outcome.LookupFailed, null, Unwrap(ex)); }

            // Every outcome other than Found reports the name looked up as NameToSet and carries
            // no colliding names.
            Resolution Of(Outcome outcome, IReadOnlyList<string> found = null, Exception failure = null) =>
                new Resolution { Outcome = outcome, NameToSet = name, Designation = designation,
                                 Matches = found ?? Array.Empty<string>(), Failure = failure };
        }

        /// <summary>Whether Orbitals resolves the name: a single hit, or several hits of which the
        /// name with one of the disambiguation suffixes finds exactly one.</summary>
        public static bool WouldResolve(IReadOnlyList<string> hits, Func<string, IReadOnlyList<string>> search, string name) {
            // Zero hits never resolve. With two or more, e.g. "C/2020 F3" and "C/2020 F3 (JPL)",
            // one suffixed search returning a single hit is enough.
            if (hits.Count == 1) return true;
            if (hits.Count <= 1) return false;
            return DisambiguationSuffixes.Any(suffix => search(name + suffix).Count == 1);
        }

        /// <summary>Why NightFront could not name the object. <paramref name="planName"/> is the name
        /// as the plan carried it, and <paramref name="updateListHint"/> which list update finds what
        /// is missing.</summary>
        public static string NotKnownReason(Resolution resolution, string planName, string updateListHint,
                                            string orbitalsVersion = null) {
            var who = "Orbitals on this computer does not know \"" + planName + "\"";
            switch (resolution?.Outcome) {
                case Outcome.NoMatch:
                    return $"{who}, nor any object with its designation {resolution.Designation} (update its list: {updateListHint})";
                case Outcome.Ambiguous: {
                        // At most four names are listed, followed by an ellipsis when there are
                        // more.
                        var listed = string.Join(", ", resolution.Matches.Take(4).Select(m => "\"" + m + "\""));
                        return $"{who}, and its list holds {resolution.Matches.Count} objects with its designation {resolution.Designation} ({listed}{(resolution.Matches.Count > 4 ? ", …" : "")}), so NightFront cannot tell which";
                    }
                // A found designation is reported, never set.
                case Outcome.Found: {
                        var report = $"Orbitals lists \"{planName}\" by its designation {resolution.Designation} as \"{resolution.NameToSet}\"";
                        if (resolution.Colliding.Count > 0) {
                            var names = string.Join(", ", resolution.Colliding.Take(4).Select(m => "\"" + m + "\"")) + (resolution.Colliding.Count > 4 ? ", …" : "");
                            // When the found name is the plan's own name, the report does not
                            // repeat it.
                            return string.Equals(resolution.NameToSet, planName, StringComparison.Ordinal)
                                ? $"Orbitals' own lookup of \"{planName}\" also matches {names}, so Orbitals cannot resolve it"
                                : $"{report}, but Orbitals' own lookup of that name also matches {names}, so Orbitals cannot resolve it";
                        }
                        return $"{report}, but would not resolve that name (update its list: {updateListHint})";
                    }
                case Outcome.LookupFailed: {
                        var what = resolution.Designation == null ? "" : " or its designation " + resolution.Designation;
                        return $"{who}: Orbitals failed while NightFront looked up the name{what} ({resolution.FailureText}; " +
                               $"restart NINA, or update Orbitals in {"NINA › Options › Plugins"})";
                    }
                // NotSearchable without a designation falls through to the general message.
                case Outcome.NotSearchable when resolution.Designation != null:
                    return $"{who}, and this NINA's Orbitals{(string.IsNullOrEmpty(orbitalsVersion) ? "" : " " + orbitalsVersion)} offers no list NightFront can search for its designation {resolution.Designation} (update Orbitals in {"NINA › Options › Plugins"}, then its list: {updateListHint})";
            }
            // Exact, NoDesignation, a null resolution and NotSearchable without a designation all
            // end here.
            return who + " (update its list: " + updateListHint + ")";
        }

        /// <summary>
        /// Reflection wraps the thrown exception, possibly more than once, and the innermost one
        /// gives FailureText its real type and message.
        /// </summary>
        private static Exception Unwrap(Exception ex) {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }

        /// <summary>Tags appended to a name to tell apart bodies that share it.</summary>
        private static readonly string[] DisambiguationSuffixes = { " (MPC)", " (JPL)" };

        /// <summary>NNNX/..., NNNX-FRAG/... and NNNX/...-FRAG.</summary>
        private static readonly Regex NumberedPeriodicRegex = new Regex(
            @"^(\d+)([PDCXAI])(?:-([A-Z]{1,2}))?/(.*)$", RegexOptions.Compiled);
        private static readonly Regex InterstellarRegex = new Regex(
            @"^(\d+)(I)/", RegexOptions.Compiled);
        /// <summary>
        /// Only the start is anchored, so trailing text such as " (NEOWISE)" is allowed.
        /// </summary>
        private static readonly Regex ProvisionalRegex = new Regex(
            @"^([PDCXAI])(?:-([A-Z]{1,2}))?/\s*(\d{4})\s+([A-Z]{1,2}\d*)(?:-([A-Z]{1,2}))?",
            RegexOptions.Compiled);
        /// <summary>A fragment -FRAG at the end of a name.</summary>
        private static readonly Regex TrailingFragmentRegex = new Regex(@"(?:-([A-Z]{1,2}))$", RegexOptions.Compiled);

        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// The number must end the name or be followed by a slash or a space: "433", "433 Eros" and
        /// "433/Eros" match, "433a" does not.
        /// </summary>
        private static readonly Regex NumberedAsteroidRegex = new Regex(@"^(\d+)(?:[/ ]|$)", RegexOptions.Compiled);
        /// <summary>
        /// The whole normalized name must be the provisional form.
        /// </summary>
        private static readonly Regex ProvisionalAsteroidRegex = new Regex(@"^\d{4} [A-Z]{2}\d*$", RegexOptions.Compiled);

        /// <summary>A provisional comet designation X/YYYY LL..., with an optional fragment.</summary>
        private static readonly Regex ProvisionalDesignationRegex = new Regex(
            @"^[PDCXAI]/(\d{4} [A-Z]{1,2}\d*)(?:-[A-Z]{1,2})?$", RegexOptions.Compiled);

        /// <summary>How a name resolves in Orbitals -- and what was found when it does not.</summary>
        public sealed class Resolution {
            public Outcome Outcome { get; init; }
            /// <summary>On <see cref="Outcome.Found"/> the name found; otherwise the name looked up.</summary>
            public string NameToSet { get; init; }
            /// <summary>The designation the plan's text carries, when it carries one.</summary>
            public string Designation { get; init; }
            /// <summary>
            /// Filled only on Ambiguous and Found.
            /// </summary>
            public IReadOnlyList<string> Matches { get; init; } = Array.Empty<string>();
            /// <summary>On <see cref="Outcome.Found"/>: the other names a lookup of the found name
            /// returns. Empty when Orbitals resolves the found name on its own.</summary>
            public IReadOnlyList<string> Colliding { get; init; } = Array.Empty<string>();
            public Exception Failure { get; init; }
            public string FailureText => Failure == null ? null : Failure.GetType().Name + ": " + Failure.Message;
        }

        /// <summary>
        /// The values are given explicitly, so reordering the members keeps each number.
        /// </summary>
        public enum Outcome {
            Exact = 0,
            NotSearchable = 1,
            LookupFailed = 2,
            NoDesignation = 3,
            NoMatch = 4,
            Ambiguous = 5,
            Found = 6,
        }

        /// <summary>
        /// How one Orbitals list is searched by name, through the methods discovered on an object the
        /// container holds.
        /// </summary>
        private sealed class ListAccess {
            public object Target { get; private init; }
            public MethodInfo Search { get; private init; }
            public MethodInfo Get { get; private init; }
            public MethodInfo WaitUntilLoaded { get; private init; }

            public IReadOnlyList<string> SearchNames(object objectTypeValue, string query) {
                // The optional int? argument is passed as null.
                var result = Search.Invoke(Target, new[] { objectTypeValue, query, null }) as IEnumerable;
                var names = new List<string>();
                // A null result gives an empty list, and hits without a public string Name are
                // skipped.
                foreach (var hit in result ?? Array.Empty<object>()) {
                    if (hit?.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance)?.GetValue(hit) is string s)
                        names.Add(s);
                }
                return names;
            }

            /// <summary>
            /// The search and load methods for <paramref name="objectTypeEnum"/>, discovered by name
            /// on the container's declared, non-primitive instance fields, up its base types.
            /// </summary>
            public static ListAccess Find(object container, Type objectTypeEnum) {
                if (container == null || objectTypeEnum == null) return null;
                // DeclaredOnly returns only each level's own fields, so the loop climbs the base
                // types itself and stops before object.
                for (var type = container.GetType(); type != null && type != typeof(object); type = type.BaseType) {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        // Value types and strings cannot hold the list object.
                        if (field.FieldType.IsValueType || field.FieldType == typeof(string)) continue;
                        object value;
                        // A field that cannot be read is skipped, not treated as a failure.
                        try { value = field.GetValue(container); } catch (Exception) { continue; }
                        var access = value == null ? null : Of(value, objectTypeEnum);
                        // The first field whose value offers the methods wins, in reflection's
                        // field order.
                        if (access != null) return access;
                    }
                }
                return null;
            }

            private static ListAccess Of(object value, Type objectTypeEnum) {
                // On the object's own type and on every interface it implements.
                var candidates = new[] { value.GetType() }.Concat(value.GetType().GetInterfaces());
                MethodInfo search = null, get = null, load = null;
                foreach (var candidate in candidates) {
                    // ??= keeps the first match, so the object's own type wins over its
                    // interfaces.
                    search ??= candidate.GetMethod("Search", BindingFlags.Public | BindingFlags.Instance, null, new[] { objectTypeEnum, typeof(string), typeof(int?) }, null);
                    get ??= candidate.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance, null, new[] { objectTypeEnum, typeof(string) }, null);
                    load ??= candidate.GetMethod("WaitUntilLoaded", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
                // WaitUntilLoaded is optional. Search must return a sequence and Get a value.
                if (search == null || get == null || !typeof(IEnumerable).IsAssignableFrom(search.ReturnType) || get.ReturnType == typeof(void)) return null;
                return new ListAccess { Target = value, Search = search, Get = get, WaitUntilLoaded = load };
            }
        }
    }
}
