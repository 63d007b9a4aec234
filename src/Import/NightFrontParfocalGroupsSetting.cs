using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {

    /// <summary>
    /// The Parfocal groups setting: profile-keyed JSON {filter→group}. No key means no declaration; values outside
    /// 1 to 3 fall to ungrouped.
    /// </summary>
    public static class NightFrontParfocalGroupsSetting {

        /// <summary>Number of parfocal groups.</summary>
        public const int GroupCount = 3;

        /// <summary>Declared groups for a profile. Unreadable input is an empty map, not an exception.</summary>
        public static Dictionary<string, int> Parse(string json, string profileId) {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            // A missing profile id reads the empty-string key, the same key With writes under.
            var rows = Read(json)?[profileId ?? string.Empty] as JObject;
            if (rows == null) return map;   // the common case: no declaration
            foreach (var row in rows.Properties()) {
                // Numbers written as strings or floats are ignored rather than converted.
                if (row.Value.Type != JTokenType.Integer) continue;
                long g = row.Value.Value<long>();   // out of range falls to ungrouped, never an exception
                if (g >= 1 && g <= GroupCount && !string.IsNullOrEmpty(row.Name)) map[row.Name] = (int)g;
            }
            return map;
        }

        /// <summary>Return the setting with one filter's group set; 0 removes it. Other profiles' entries are never touched.</summary>
        public static string With(string json, string profileId, string filter, int group) {
            var root = Read(json) ?? new JObject();
            string id = profileId ?? string.Empty;
            // A profile entry that is not an object is replaced by an empty one.
            if (!(root[id] is JObject rows)) rows = new JObject();
            if (!string.IsNullOrEmpty(filter)) {
                if (group >= 1 && group <= GroupCount) rows[filter] = group; else rows.Remove(filter);
            }
            // Empty profiles are removed, and an empty root serializes to an empty string, so
            // clearing the last filter leaves no setting text behind.
            if (rows.HasValues) root[id] = rows; else root.Remove(id);
            return root.HasValues ? root.ToString(Formatting.None) : string.Empty;
        }

        /// <summary>
        /// The given filters, in order and without repeats, each with its declared group; filters without a declaration
        /// are left out.
        /// </summary>
        public static List<NightFrontParfocalMember> ForFilters(IReadOnlyDictionary<string, int> declared,
                                                                IEnumerable<string> filtersInOrder) {
            var result = new List<NightFrontParfocalMember>();
            if (declared == null || declared.Count == 0) return result;
            foreach (var name in (filtersInOrder ?? Enumerable.Empty<string>()).Where(n => n != null)
                                                                              .Distinct(StringComparer.Ordinal)) {
                // The range is checked again because the declared map may come from somewhere
                // other than Parse.
                if (declared.TryGetValue(name, out int g) && g >= 1 && g <= GroupCount)
                    result.Add(new NightFrontParfocalMember(name, g));
            }
            return result;
        }

        private static JObject Read(string json) {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Valid JSON that is not an object, such as an array, also reads as null.
            try { return JToken.Parse(json) as JObject; } catch (JsonException) { return null; }
        }
    }
}
