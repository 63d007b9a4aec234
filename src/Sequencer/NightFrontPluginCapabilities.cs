using System;
using System.IO;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Tonight's plugin-capability set, serialised as the one CLI flag carrying
    /// every optional capability — <c>--plugin-capabilities=transit,...</c>.
    /// The transit tokens only when the config declares reservations; the
    /// orbitals tokens only when the config declares moving targets. Null when
    /// no token applies. One source of truth for the flag every build path
    /// passes.
    /// </summary>
    internal static class NightFrontPluginCapabilities
    {
        public const string Transit = "transit";
        public const string ExoPlanets = "exoplanets";
        public const string TransitCooling = "transit-cooling";
        public const string TransitAutofocusSpan = "transit-autofocus-span";
        public const string ReservedVisit = "reserved-visit";

        /// <summary>
        /// The floor is always passed as true here; only the internal overload can turn it off.
        /// </summary>
        public static string BuildFlagOrNull(string configPath)
        {
            // The installed orbitals version gates the per-target orbitals
            // tokens; production builds always keep the floor in force.
            return BuildFlagOrNull(configPath, NightFrontOrbitals.InstalledVersion, true);
        }

        /// <summary>
        /// <paramref name="orbitalsVersion"/> is a seam: a host without the SDK
        /// installed has nothing to dispatch against, so it withholds the SDK
        /// capabilities. Production passes the installed-version lookup; tests
        /// pass a version.
        /// </summary>
        internal static string BuildFlagOrNull(
            string configPath,
            Func<Version> orbitalsVersion,
            bool floorInForce)
        {
            // Token order is fixed, transit tokens first, so the same config always yields the
            // same flag.
            var tokens = new System.Collections.Generic.List<string>();
            if (ConfigStatesReservations(configPath))
            {
                tokens.Add(Transit);
                tokens.Add(ExoPlanets);
                tokens.Add(TransitCooling);
                tokens.Add(TransitAutofocusSpan);
                tokens.Add(ReservedVisit);
            }

            if (ConfigStatesMovingTargets(configPath))
            {
                // The base orbitals token goes in whenever there is a moving target; the two
                // per-target tokens also hinge on the installed version.
                tokens.Add("orbitals");

                // One installed-version lookup feeds both per-target verdicts.
                var installed = orbitalsVersion != null ? orbitalsVersion() : null;

                if (NightFrontOrbitals.EveryTargetAllowed(installed, floorInForce))
                {
                    tokens.Add("orbitals-every-target");
                }

                if (NightFrontOrbitals.OffsetAllowed(installed))
                {
                    tokens.Add("orbitals-offset");
                }
            }

            // With no tokens the flag is left out entirely rather than sent empty.
            return tokens.Count > 0
                ? "--plugin-capabilities=" + string.Join(",", tokens)
                : null;
        }

        /// <summary>
        /// True when any target in the config declares a <c>motion</c> object.
        /// A build with no moving target must not carry an orbitals token.
        /// </summary>
        internal static bool ConfigStatesMovingTargets(string configPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                {
                    return false;
                }

                var targets = JObject.Parse(File.ReadAllText(configPath))["targets"] as JArray;
                // Only targets whose "motion" value is an object count; null or a scalar there
                // does not.
                return targets != null && targets.OfType<JObject>().Any(t => t["motion"] is JObject);
            }
            catch (Exception)
            {
                // A missing, unreadable or malformed config counts as having no moving targets, so
                // no orbitals token is sent.
                return false;
            }
        }

        /// <summary>
        /// True when the config declares at least one reservation.
        /// </summary>
        internal static bool ConfigStatesReservations(string configPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                {
                    return false;
                }

                var reservations = JObject.Parse(File.ReadAllText(configPath))["reservations"] as JArray;
                // An empty array, or a "reservations" value that is not an array, adds no transit
                // tokens.
                return reservations != null && reservations.Count > 0;
            }
            catch (Exception)
            {
                // Unreadable means no token.
                return false;
            }
        }
    }
}
