using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Access to the ExoPlanets plugin by reflection only. It resolves that plugin's types by their
    /// full names and reads its saved exposure settings. It works out and writes the lengths of its
    /// Calculate exposure time item, and checks its predefined exposure times against this rig's ladder.
    /// </summary>
    internal static class NightFrontExoPlanets {
        /// <summary>
        /// Outcome of reading ExoPlanets' settings. When Unreadable is set the other two are left
        /// null; otherwise either may still be null when the stored value had another type.
        /// </summary>
        internal sealed class ListSettings {
            public bool? UseExposureTimes { get; init; }
            public string? ExposureTimes { get; init; }
            public string? Unreadable { get; init; }
        }
        public const string FinderId = "exoplanets";
        public const string AssemblyName = "ExoPlanets";
        public const string CalculateTypeName = "NINA.Plugin.ExoPlanets.Sequencer.Utility.CalculateExposureTime";
        public const string ContainerTypeName = "NINA.Plugin.ExoPlanets.Sequencer.Container.ExoPlanetObjectContainer";
        public const string SettingsTypeName = "NINA.Plugin.ExoPlanets.Properties.Settings";

        // The maximum exposure used when the lengths need not match a dark library.
        internal const double ExoPlanetsDefaultMax = 300.0;

        // Resolves the installed ExoPlanets class by its own full name, or null when it cannot be found.
        internal static Type? ResolveInstalledType(string fullName) =>
            NightFrontExoPlanets.ResolveInstalledTypeCore(fullName);

        /// <summary>
        /// The lookup is limited to types from the ExoPlanets assembly, so a class with the same
        /// full name elsewhere does not match.
        /// </summary>
        private static Type? ResolveInstalledTypeCore(string fullName) =>
            NightFrontForeignTypes.Resolve(fullName, NightFrontExoPlanets.AssemblyName);

        // ExoPlanets' saved settings, read through the string indexer of its settings class's Default
        // instance. When they cannot be read, Unreadable holds the reason.
        internal static ListSettings? ReadListSettings(Func<string, System.Type?> resolve) {
            try {
                var settings = resolve(SettingsTypeName);
                if (settings is null) {
                    return new ListSettings { Unreadable = "its settings type was not found" };
                }
                // Default is looked up as a public or non-public static property, and a missing
                // property leaves defaults null rather than throwing.
                var defaults = settings.GetProperty("Default", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                // The indexer is found by shape, as the first public instance property taking one
                // string index, not by name.
                var byName = defaults is null ? null : defaults.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(p => p.GetIndexParameters().Length == 1 && p.GetIndexParameters()[0].ParameterType == typeof(string));
                if (byName is null) {
                    return new ListSettings { Unreadable = "its settings could not be read" };
                }
                var useExposureTimes = byName.GetValue(defaults, new object[] { "UseExposureTimes" });
                var exposureTimes = byName.GetValue(defaults, new object[] { "ExposureTimes" });
                // A stored value of any other type becomes null through "as", and CheckList then
                // treats a null UseExposureTimes as switched off.
                return new ListSettings { UseExposureTimes = useExposureTimes as bool?, ExposureTimes = exposureTimes as string };
            } catch (Exception e) {
                // Reflection wraps exceptions thrown inside the indexer in
                // TargetInvocationException, so the inner message is reported because it gives the
                // real cause.
                return new ListSettings { Unreadable = "its settings could not be read (" + ((e as TargetInvocationException)?.InnerException?.Message ?? e.Message) + ")" };
            }
        }

        // When the exposures must match the dark library, returns why ExoPlanets' predefined exposure
        // times cannot be used: they could not be read, are switched off, hold something that is not a
        // whole number of seconds, hold fewer than two values, or hold lengths the ladder does not list.
        // Null when nothing is wrong or no match is required.
        internal static string? CheckList(bool matchDarkLibrary, IReadOnlyCollection<int> ladder, string filterName, ListSettings? settings, int? maxExposureSeconds = null) {
            if (!matchDarkLibrary) {
                return null;
            }
            // A null settings object and an unreadable one both fail the check, because an
            // unverified list cannot be trusted to match the dark library.
            if (settings is null || settings.Unreadable is not null) {
                return "ExoPlanets' predefined exposure times could not be checked (" + (settings?.Unreadable ?? "not read") + "), and this rig's transit exposures must match its dark library";
            }
            if (settings.UseExposureTimes != true) {
                return "ExoPlanets' \"Use predefined exposure times?\" is off, so it could hand off an exposure this rig has no dark for (turn it on in NINA › Options › Plugins › ExoPlanets)";
            }
            var listed = new List<int>();
            // An empty or null list splits into one empty entry, which fails to parse and is
            // reported as not a whole number. For example "30,,60" fails on its empty middle
            // entry.
            foreach (var seconds in (settings.ExposureTimes ?? string.Empty).Split(',')) {
                // NumberStyles.Integer permits surrounding whitespace, so entries such as "30, 60"
                // parse.
                if (!int.TryParse(seconds, NumberStyles.Integer, CultureInfo.InvariantCulture, out int length)) {
                    return $"ExoPlanets' predefined exposure times (\"{settings.ExposureTimes}\") hold \"{seconds.Trim()}\", which is not a whole number of seconds";
                }
                listed.Add(length);
            }
            // Duplicates are removed before the count, so "60,60" holds one value and fails the
            // two-value rule.
            var sorted = listed.Distinct().OrderBy(v => v).ToList();
            if (sorted.Count < 2) {
                return "ExoPlanets' predefined exposure times (\"" + settings.ExposureTimes + "\") hold fewer than two values, and its second frame needs another";
            }
            var missing = sorted.Where(v => !ladder.Contains(v)).ToList();
            if (missing.Count > 0) {
                // The cap text only appears when a maximum was passed in, which explains to the
                // user why the ladder may be shorter than the full dark library.
                var cap = maxExposureSeconds.HasValue ? $"at or under its maximum transit exposure ({maxExposureSeconds.Value} s) " : "";
                return $"ExoPlanets' predefined exposure times include {string.Join(", ", missing.Select(v => $"{v} s"))}, which this rig does not list for {filterName} {cap}(it lists {(ladder.Count == 0 ? "none" : string.Join(", ", ladder.OrderBy(v => v).Select(v => $"{v} s")))})";
            }
            return null;
        }

        // (First, Second, Max) for the Calculate exposure time item. First is the seed when it is
        // positive, else the ladder's smallest length, else 30 s. Second is the next ladder length above
        // First, else twice First. Max is the ladder's largest length, raised to just above Second when
        // matching the dark library and to the default maximum otherwise, and doubled from Second when
        // it would not exceed it.
        internal static (double First, double Second, double Max) Exposures(bool matchDarkLibrary, IReadOnlyList<int>? ladder, int? seed) {
            // Lengths of zero or less are dropped. A null or empty ladder falls back to the
            // defaults below.
            var unique = (ladder ?? new List<int>()).Where(v => v > 0).Distinct().OrderBy(v => v).ToList();
            // Example: with no seed and ladder {60, 30, 120}, First is 30, Second is 60 and Max is
            // 120 when matching. Without matching, Max is 300.
            var first = seed is > 0 ? seed.GetValueOrDefault() : unique.Count > 0 ? unique[0] : 30;
            // Second is always greater than First: either the next ladder length or First × 2. For
            // example, seed 120 on ladder {30, 60, 120} gives 240.
            var second = unique.Where(v => v > first).Select(v => (double)v).DefaultIfEmpty(first * 2.0).First();
            var priorMax = unique.Count > 0 ? unique[unique.Count - 1] : 0;
            // When matching, Max is at least Second + 1. Only seed 120 on ladder {30, 60, 120}
            // reaches 241, just above Second.
            var max = matchDarkLibrary ? Math.Max(priorMax, second + 1.0) : Math.Max(priorMax, ExoPlanetsDefaultMax);
            // Reached when not matching and Second is at least the 300 s default, as in seed 200
            // with no ladder: Second is 400 and Max becomes 800.
            if (max <= second) {
                max = second * 2.0;
            }
            return (first, second, max);
        }

        // Writes the lengths through the item's own properties and reads them back; returns why when
        // the properties are missing or did not keep the written values.
        internal static string? WriteExposures(object item, double first, double second, double max) {
            var type = item.GetType();
            var firstProperty = type.GetProperty("ExposureTimeFirst");
            var secondProperty = type.GetProperty("ExposureTimeSecond");
            var maxProperty = type.GetProperty("ExposureTimeMax");
            if (firstProperty is null || secondProperty is null || maxProperty is null) {
                return "its Calculate exposure time has no First/Second/Max exposure settings this NightFront knows";
            }
            // The item may clamp or reject values against those it already holds, so Max is
            // written first to make room, then Second, then First.
            maxProperty.SetValue(item, max);
            secondProperty.SetValue(item, second);
            firstProperty.SetValue(item, first);
            // Second and Max are written once more after First, so the order of the writes cannot
            // leave either of them at another value.
            secondProperty.SetValue(item, second);
            maxProperty.SetValue(item, max);
            double written(PropertyInfo p) => Convert.ToDouble(p.GetValue(item), CultureInfo.InvariantCulture);
            var writtenFirst = written(firstProperty);
            var writtenSecond = written(secondProperty);
            var writtenMax = written(maxProperty);
            // The read-back uses exact equality because the values written are doubles taken
            // straight from Exposures, and any clamp or rounding by the item counts as a failure.
            if (writtenFirst != first || writtenSecond != second || writtenMax != max) {
                return $"its Calculate exposure time kept First/Second/Max at {writtenFirst}/{writtenSecond}/{writtenMax} s when {first}/{second}/{max} s were written";
            }
            return null;
        }

        // Constructs the type from the given services; null with the reason when it cannot.
        internal static object? Construct(Type type, IReadOnlyDictionary<Type, object?> services, out string? why)
            => NightFrontForeignTypes.Construct(type, services, out why);
    }
}
