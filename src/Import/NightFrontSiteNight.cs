using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using global::NINA.Core.Utility;
using global::NINA.Profile.Interfaces;
using RenvaLix.NINA.Nightfront.Sequencer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// The observing night, noon to noon, reckoned in the SITE's time zone.
    ///
    /// The site's zone comes from the NightFront config: the time zone id it states,
    /// or whole hours from the site's longitude when the id is missing or unknown to
    /// this computer. The computer's own zone stands in only when no config, no site
    /// or no site location can be read.
    ///
    /// NINA's profile location only picks which of the config's sites is meant; its
    /// coordinates never set the zone.
    /// </summary>
    public static class NightFrontSiteNight
    {
        // How far NINA's location may lie from one of the config's sites and still
        // stand at it.
        internal const double NearKm = 10.0;
        // The mean Earth radius.
        private const double EarthRadiusKm = 6371.0088;

        private static ZoneSource? registered;
        private static Func<string?>? registeredConfigPath;

        /// <summary>
        /// The observing night that holds a UTC instant: noon to noon in
        /// <paramref name="zone"/>, the computer's zone when none is given.
        /// </summary>
        public static Night At(DateTime nowUtc, TimeZoneInfo zone)
        {
            if (zone == null) zone = TimeZoneInfo.Local;
            var local = TimeZoneInfo.ConvertTimeFromUtc(NightFrontUtc.AsUtc(nowUtc), zone);
            // A 10:30pm evening has already started, so it is the evening the
            // calendar says; a 3:10am reading has not, so it is the evening the night
            // began.
            var date = local.Hour < 12 ? local.Date.AddDays(-1) : local.Date;
            // Converting into the local zone yields a Local-kind date. Fixing the kind keeps
            // Night.Date the same kind whichever zone is used.
            date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
            // The night ends at the next day's noon. Across a daylight-saving change it is 23 or
            // 25 hours long, not 24.
            return new Night(date, NoonUtc(date, zone), NoonUtc(date.AddDays(1), zone));
        }

        /// <summary>
        /// Noon of a site date, as a UTC instant. A noon that falls in a
        /// spring-forward gap is moved on by an hour, to the first real instant
        /// of that civil afternoon.
        /// </summary>
        private static DateTime NoonUtc(DateTime date, TimeZoneInfo zone)
        {
            // The kind is cleared because ConvertTimeToUtc rejects a Local-kind time paired with a
            // zone other than the local one.
            var noon = DateTime.SpecifyKind(date.Date.AddHours(12), DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(noon))
                noon = noon.AddHours(1);
            return TimeZoneInfo.ConvertTimeToUtc(noon, zone);
        }

        /// <summary>
        /// The zone the observing night is reckoned in, with the grounds that are
        /// logged when it changes. The site's own zone when the config names one this
        /// computer knows; this computer's zone when it agrees with a named id this
        /// computer cannot map; otherwise whole hours from the site's longitude. The
        /// computer's zone only when the config, its site or its location cannot be
        /// read. The PROFILE's location is not used for the zone -- see the class comment.
        /// </summary>
        public static Zone SiteZone(JObject config, NightFrontSite? profile, TimeZoneInfo pcZone)
            => SiteZone(config, profile, pcZone, id => FindZone(id));

        internal static Zone SiteZone(JObject? config, NightFrontSite? profile,
            TimeZoneInfo? pcZone, Func<string, TimeZoneInfo?>? findZone)
        {
            var pc = pcZone ?? TimeZoneInfo.Local;
            findZone ??= id => FindZone(id);
            var standIn = new Zone(pc,
                $"this computer's zone ({pc.Id})");
            if (config is null)
                return standIn with { Source = $"{standIn.Source}: no NightFront config could be read" };

            var site = SiteLocation(config, profile, out var unlisted);
            // NINA is away from every listed site, so no site's zone is used even though the
            // config was read.
            if (unlisted)
                return standIn with { Source = $"{standIn.Source}: no site in the config is within 10 km of NINA's location" };
            // A coordinate that is missing, not a JSON number, not finite, or outside ±90/±180
            // counts as no location.
            if (site?["latitude"] is not { } latToken || !(Number(latToken) is { } la)
                || site["longitude"] is not { } lonToken || !(Number(lonToken) is { } lo)
                || Math.Abs(la) > 90 || Math.Abs(lo) > 180)
                return standIn with { Source = $"{standIn.Source}: the config states no site location" };

            // Only a JSON string counts as an id. A number or object here is treated as no id, and
            // the longitude decides.
            var name = (site["timezoneId"] as JValue)?.Value as string;
            if (!string.IsNullOrWhiteSpace(name))
            {
                if (findZone(name.Trim()) is { } zone)
                    return new(zone, $"the site's zone ({name.Trim()})", FromSite: true);
                // An id this computer cannot map still names this computer's own
                // zone when the two agree.
                if (PcZoneAgrees(name.Trim(), pc))
                    return new(pc, $"this computer's zone ({pc.Id}), standing in for the site's "
                            + $"'{name.Trim()}', which this computer cannot map",
                        FromSite: true, PcStandIn: true);
            }
            // Whole hours from the site's longitude, clamped to the range of civil
            // offsets.
            var offset = (int)Math.Clamp(Math.Floor(lo / 15.0 + 0.5), -12, 14);
            // Offsets round half up. Longitude -111.9 gives -7.46 + 0.5 = -6.96, floored to -7, so
            // UTC-7. Longitude 7.5 gives 0.5 + 0.5 = 1.0, so UTC+1. The custom zone has no
            // daylight saving, and the format writes zero as UTC+0.
            var info = TimeZoneInfo.CreateCustomTimeZone(
                $"UTC{offset:+0;-0;+0}", TimeSpan.FromHours(offset),
                $"UTC{offset:+0;-0;+0}", $"UTC{offset:+0;-0;+0}");
            // UnknownId is set only when an id was given but could neither be found nor matched to
            // this computer's zone.
            var named = !string.IsNullOrWhiteSpace(name);
            return new(info,
                named
                    ? $"UTC{offset:+0;-0;+0} from the site's longitude: this computer does not know the zone '{name.Trim()}'"
                    : $"UTC{offset:+0;-0;+0} from the site's longitude: the config states no time zone",
                FromSite: true, UnknownId: named);
        }

        /// <summary>
        /// Which site the config's coordinates belong to. With two or more sites and a
        /// usable NINA location, the site nearest NINA, if it lies within
        /// <see cref="NearKm"/>. Otherwise the single site, or the home site, or the
        /// config's root location.
        /// </summary>
        // unlisted is set when NINA stands at none of two or more sites: the caller must
        // then not name a zone from the config.
        private static JObject? SiteLocation(JObject config, NightFrontSite? profile,
            out bool unlisted)
        {
            unlisted = false;
            var root = config["location"] as JObject;
            var sites = (config["sites"] as JArray)?.OfType<JObject>().ToList()
                        ?? new List<JObject>();
            // The home site is used only when exactly one site carries homeSiteId. Duplicate or
            // missing matches fall back to the root location.
            var one = sites.Count == 1 ? sites[0]
                : config["homeSiteId"] is JValue { Value: string homeId }
                  ? sites.Where(s => s["id"] is JValue { Value: string id } && id == homeId).ToList().Count == 1
                      ? sites.Single(s => s["id"] is JValue { Value: string id } && id == homeId)
                      : null
                  : null;
            var whole = one?["location"] as JObject ?? root;
            // With fewer than two sites, or no usable profile, no distance is checked. A single
            // site is used however far NINA lies from it.
            if (sites.Count < 2 || profile is not { IsUsable: true }) return whole;
            // The NEAREST of the file's sites, not the first within tolerance:
            // two sites a little apart must not both claim NINA's spot.
            JObject? nearest = null;
            var nearestKm = double.MaxValue;
            foreach (var candidate in sites)
            {
                // Sites without a numeric location are skipped. If none has one, nearest stays
                // null and NINA counts as at no site.
                if (candidate["location"] is not JObject location) continue;
                if (Number(location["latitude"]) is not { } lat
                    || Number(location["longitude"]) is not { } lon) continue;
                var km = DistanceKm(profile.Value.LatitudeDeg, profile.Value.LongitudeDeg, lat, lon);
                // A strict less-than keeps the first of two sites at equal distance.
                if (km < nearestKm) { nearestKm = km; nearest = location; }
            }
            // NearKm is inclusive: a site exactly 10 km away still counts. At 111.2 km per degree
            // of latitude, 10 km is about 0.09°.
            if (nearest is not null && nearestKm <= NearKm) return nearest;
            // NINA stands at none of the file's sites, so none of them can be named.
            unlisted = true;
            return null;
        }

        /// <summary>
        /// The great-circle distance in kilometres between two points, each given in
        /// degrees of latitude and longitude, on a spherical Earth. The haversine.
        /// </summary>
        internal static double DistanceKm(double lat1Deg, double lon1Deg, double lat2Deg, double lon2Deg)
        {
            var lat1 = lat1Deg * Math.PI / 180.0;
            var lat2 = lat2Deg * Math.PI / 180.0;
            var dLat = lat2 - lat1;
            var dLon = (lon2Deg - lon1Deg) * Math.PI / 180.0;
            var s = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                    + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Rounding can push sqrt(s) just above 1 for near-antipodal points. The clamp keeps
            // Asin from returning NaN.
            return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(s)));
        }

        /// <summary>
        /// Only JSON numbers are read. A numeric string such as "45.1" is not a number here, and
        /// NaN or infinity is rejected.
        /// </summary>
        private static double? Number(JToken? token) => token is { Type: JTokenType.Float or JTokenType.Integer } t
            && t.Value<double>() is var v && double.IsFinite(v) ? v : null;

        /// <summary>
        /// The zone an id names: a system id first, then an IANA id by its Windows id.
        /// Null when neither is known to this computer.
        /// </summary>
        internal static TimeZoneInfo? FindZone(string id, Func<string, TimeZoneInfo>? findById = null,
            Func<string, string?>? ianaToWindows = null)
        {
            findById ??= TimeZoneInfo.FindSystemTimeZoneById;
            ianaToWindows ??= iana => TimeZoneInfo.TryConvertIanaIdToWindowsId(iana, out var converted) ? converted : null;
            try
            {
                return findById(id);
            }
            catch (Exception)
            {
                // Not an id this computer knows as it stands; try it as an IANA id.
            }
            try
            {
                var windowsId = ianaToWindows(id);
                return windowsId != null ? findById(windowsId) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether pcZone is the Windows zone that the site's IANA id maps to in
        /// <see cref="WindowsIdOf"/>. Ids are matched case-insensitively.
        /// </summary>
        internal static bool PcZoneAgrees(string ianaId, TimeZoneInfo pcZone)
            => pcZone is not null
               && WindowsIdOf.TryGetValue(ianaId, out var windowsId)
               && string.Equals(pcZone.Id, windowsId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Logs, once per night and zone, that this computer's zone stands in for the
        /// site's.
        /// </summary>
        internal static void WarnStandInOncePerNight(Zone zone, Night night)
        {
            if (!zone.PcStandIn) return;
            lock (warnedGate)
            {
                // The key is the night's date plus the zone's grounds. A new night, or different
                // grounds, warns again. The log call stays outside the lock.
                if (!warnedStandIns.Add(night.Token + "|" + zone.Source)) return;
            }
            Logger.Warning("NightFront: the observing night (noon to noon) is reckoned in " + zone.Source
                           + "; it is the site's own zone, so the night is the app's.");
        }

        /// <summary>
        /// IANA ids and the Windows ids of the same zones, for telling whether this
        /// computer's zone is the one a site names.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, string> WindowsIdOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["America/New_York"] = "Eastern Standard Time",
            ["America/Detroit"] = "Eastern Standard Time",
            ["America/Toronto"] = "Eastern Standard Time",
            ["America/Indiana/Indianapolis"] = "US Eastern Standard Time",
            ["America/Chicago"] = "Central Standard Time",
            ["America/Winnipeg"] = "Central Standard Time",
            ["America/Regina"] = "Canada Central Standard Time",
            ["America/Mexico_City"] = "Central Standard Time (Mexico)",
            ["America/Denver"] = "Mountain Standard Time",
            ["America/Boise"] = "Mountain Standard Time",
            ["America/Edmonton"] = "Mountain Standard Time",
            ["America/Phoenix"] = "US Mountain Standard Time",
            ["America/Los_Angeles"] = "Pacific Standard Time",
            ["America/Vancouver"] = "Pacific Standard Time",
            ["America/Anchorage"] = "Alaskan Standard Time",
            ["Pacific/Honolulu"] = "Hawaiian Standard Time",
            ["America/Halifax"] = "Atlantic Standard Time",
            ["America/St_Johns"] = "Newfoundland Standard Time",
            ["America/Puerto_Rico"] = "SA Western Standard Time",
            ["America/Sao_Paulo"] = "E. South America Standard Time",
            ["America/Argentina/Buenos_Aires"] = "Argentina Standard Time",
            ["America/Santiago"] = "Pacific SA Standard Time",
            ["Europe/London"] = "GMT Standard Time",
            ["Europe/Dublin"] = "GMT Standard Time",
            ["Europe/Lisbon"] = "GMT Standard Time",
            ["Atlantic/Canary"] = "GMT Standard Time",
            ["Europe/Berlin"] = "W. Europe Standard Time",
            ["Europe/Amsterdam"] = "W. Europe Standard Time",
            ["Europe/Rome"] = "W. Europe Standard Time",
            ["Europe/Vienna"] = "W. Europe Standard Time",
            ["Europe/Zurich"] = "W. Europe Standard Time",
            ["Europe/Stockholm"] = "W. Europe Standard Time",
            ["Europe/Oslo"] = "W. Europe Standard Time",
            ["Europe/Paris"] = "Romance Standard Time",
            ["Europe/Madrid"] = "Romance Standard Time",
            ["Europe/Brussels"] = "Romance Standard Time",
            ["Europe/Copenhagen"] = "Romance Standard Time",
            ["Europe/Prague"] = "Central Europe Standard Time",
            ["Europe/Budapest"] = "Central Europe Standard Time",
            ["Europe/Warsaw"] = "Central European Standard Time",
            ["Europe/Athens"] = "GTB Standard Time",
            ["Europe/Bucharest"] = "GTB Standard Time",
            ["Europe/Helsinki"] = "FLE Standard Time",
            ["Europe/Kiev"] = "FLE Standard Time",
            ["Europe/Kyiv"] = "FLE Standard Time",
            ["Europe/Moscow"] = "Russian Standard Time",
            ["Africa/Johannesburg"] = "South Africa Standard Time",
            ["Asia/Kolkata"] = "India Standard Time",
            ["Asia/Shanghai"] = "China Standard Time",
            ["Asia/Tokyo"] = "Tokyo Standard Time",
            ["Australia/Sydney"] = "AUS Eastern Standard Time",
            ["Australia/Melbourne"] = "AUS Eastern Standard Time",
            ["Australia/Brisbane"] = "E. Australia Standard Time",
            ["Australia/Adelaide"] = "Cen. Australia Standard Time",
            ["Australia/Perth"] = "W. Australia Standard Time",
            ["Pacific/Auckland"] = "New Zealand Standard Time",
            ["Pacific/Apia"] = "Samoa Standard Time",
            ["Etc/UTC"] = "UTC",
            ["UTC"] = "UTC",
        };

        private static readonly object warnedGate = new();
        private static readonly HashSet<string> warnedStandIns = new(StringComparer.Ordinal);
        private static readonly FileStampCache<JObject> configCache = new();
        private static readonly FileStampCache<DatedSpan?> planSpanCache = new();

        /// <summary>
        /// A flow's own pair of zones, the site's and the computer's, set by
        /// <see cref="UseZonesForThisFlow"/>. Without it the registered config's site
        /// decides, and without that the computer's zone.
        /// </summary>
        private static readonly AsyncLocal<(TimeZoneInfo? Site, TimeZoneInfo Pc)?> zonesForFlow = new();
        internal static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(1);

        private static readonly object registrationGate = new();

        /// <summary>
        /// Where the NightFront config file lives and where NINA's profile stands, so
        /// "tonight" is reckoned in the site's zone. Until then, and after
        /// <see cref="Unregister"/>, the computer's own zone is the answer. The
        /// registered zone is re-read in the background.
        /// </summary>
        public static void Register(Func<string?> configPath, Func<NightFrontSite?> profileSite)
        {
            var source = new ZoneSource(configPath, profileSite,
                findZone: id => FindZone(id),
                refreshRunner: work =>
                {
                    // The refresh runs on a pool thread. Its exceptions are caught inside the work
                    // passed from Read.
                    ThreadPool.QueueUserWorkItem(_ => { work(); });
                });
            // A later Register replaces any earlier one; only one config is watched at a time.
            lock (registrationGate)
            {
                registeredConfigPath = configPath;
                registered = source;
            }
        }

        /// <summary>
        /// Drops the registration, but only the one made with the
        /// configPath this call names: a second watcher's cleanup must not strand the first's.
        /// </summary>
        public static void Unregister(Func<string?> configPath)
        {
            lock (registrationGate)
            {
                // Delegates are matched by reference. A separately created lambda to the same path
                // does not match and leaves the registration in place.
                if (ReferenceEquals(registeredConfigPath, configPath))
                {
                    registeredConfigPath = null;
                    registered = null;
                }
            }
        }

        /// <summary>
        /// Sets the zones for the current flow. Disposing the token restores
        /// whatever the caller had before.
        /// </summary>
        internal static IDisposable UseZonesForThisFlow(TimeZoneInfo? site, TimeZoneInfo pc)
        {
            // Nesting is supported: each token restores the pair that was in force when it was
            // made. Being AsyncLocal, the pair set inside an async method does not flow back to
            // its caller.
            var previous = zonesForFlow.Value;
            zonesForFlow.Value = (site, pc);
            return new RestoreFlow(() => zonesForFlow.Value = previous);
        }

        /// <summary>The computer's own zone: the reference the converters measure.</summary>
        public static TimeZoneInfo PcZone => zonesForFlow.Value?.Pc ?? TimeZoneInfo.Local;

        /// <summary>
        /// A clock reading in any kind, as the UTC instant it stands for: kind
        /// decides. An unspecified reading is the computer's wall clock; one that
        /// falls in a spring-forward gap is moved on by an hour.
        /// </summary>
        public static DateTime NowAsUtc(DateTime now) => now.Kind switch
        {
            DateTimeKind.Utc => now,
            DateTimeKind.Local => now.ToUniversalTime(),
            _ => TimeZoneInfo.ConvertTimeToUtc(
                PcZone.IsInvalidTime(now) ? now.AddHours(1) : now, PcZone),
        };

        /// <summary>
        /// An instant, rendered on the computer's clock as a wall stamp of the stated
        /// kind.
        /// </summary>
        public static DateTime OnPc(DateTime utc, DateTimeKind kind)
            => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(NightFrontUtc.AsUtc(utc), PcZone), kind);

        /// <summary>
        /// Tonight from a clock reading in any kind, reckoned in the zone the night
        /// is judged in.
        /// </summary>
        public static Night Current(DateTime now) => At(NowAsUtc(now), CurrentZone());

        /// <summary>
        /// The night under the computer's own zone. While the site's zone is another,
        /// this differs from <see cref="Current"/> for part of the day.
        /// </summary>
        public static Night PcNight(DateTime now) => At(NowAsUtc(now), PcZone);

        // The zone the observing night is reckoned in: the active flow's site zone if
        // it carries a pair, falling back to the computer's when absent; else the
        // registered config's site, else the pc.
        internal static TimeZoneInfo CurrentZone()
        {
            // A flow pair with no site zone falls back to that flow's computer zone, not to the
            // registered config.
            if (zonesForFlow.Value is { } flow)
                return flow.Site ?? PcZone;
            ZoneSource? source;
            lock (registrationGate) source = registered;
            // With no registration, the night is the computer's own.
            return source?.Read().Info ?? TimeZoneInfo.Local;
        }

        /// <summary>
        /// A plan's own story about the night, for the import gate: null when the
        /// plan does not speak against tonight, otherwise the grounds for the log.
        /// Under a zone not taken from the site only a plan whose dated times all lie
        /// in the past is turned away; under the site's zone the dated times must lie
        /// within tonight.
        /// </summary>
        public static string? WhyNotTonight(string planJson, Night tonight, Zone zone, DateTime nowUtc)
            => WhyNotTonight(SpanOf(planJson), tonight, zone, nowUtc);

        internal static DatedSpan SpanOf(string planJson)
        {
            try
            {
                // A top-level scalar is not judged.
                if (JToken.Parse(planJson) is not JContainer root) return default;
                // Every object at any depth is searched, under the four dated keys only.
                var stamps = root.DescendantsAndSelf().OfType<JObject>()
                    .SelectMany(o => DatedKeys.Select(k => NightFrontJsonImporter.ReadUtc(o, k)))
                    .Where(t => t is not null).Select(t => t!.Value).ToList();
                return stamps.Count == 0 ? default : new DatedSpan(stamps.Min(), stamps.Max(), true);
            }
            catch (Exception)
            {
                // Malformed JSON is not judged, so it never blocks an import on dates alone.
                return default;
            }
        }

        internal static string? WhyNotTonight(DatedSpan span, Night tonight, Zone zone, DateTime nowUtc)
        {
            // A plan with no dated times, or one that could not be read, raises no objection.
            if (!span.Judged) return null;
            var (first, last, _) = span;
            if (!zone.FromSite)
            {
                // A stand-in zone must not judge the night, but dated times wholly
                // behind now are nobody's tonight.
                var now = NightFrontUtc.AsUtc(nowUtc);
                // A last time exactly equal to now counts as past.
                return last <= now
                    ? $"its dated times end at {Utc(last)}, before now ({Utc(now)}): it is an earlier night's plan"
                    : null;
            }
            // The last time is checked first, so a plan wholly before tonight is reported as an
            // earlier night's plan rather than as one that begins too early.
            if (last < tonight.StartUtc)
                return $"its dated times end at {Utc(last)}, before tonight "
                       + $"({tonight.Token}) began at {Utc(tonight.StartUtc)}: it is an earlier night's plan";
            if (first < tonight.StartUtc)
                return $"its dated times begin at {Utc(first)}, before tonight "
                       + $"({tonight.Token}) began at {Utc(tonight.StartUtc)}: it is not tonight's plan";
            // Tonight runs from its opening noon inclusive to its closing noon exclusive. A time
            // exactly at the next noon belongs to tomorrow.
            if (last >= tonight.EndUtc)
                return $"its dated times run to {Utc(last)}, after tonight "
                       + $"({tonight.Token}) ends at {Utc(tonight.EndUtc)}: it is not tonight's plan";
            return null;
        }

        public static string? WhyNotTonightFile(string path, Night tonight, Zone zone, DateTime nowUtc)
        {
            // An unreadable file raises no objection here.
            try { return WhyNotTonight(File.ReadAllText(path), tonight, zone, nowUtc); }
            catch (Exception) { return null; }
        }

        private static string Utc(DateTime t) => t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";

        /// <summary>
        /// The gate's current answer, with the config read through the file's
        /// metadata cache: a gating poll re-checks often, and an unchanged config
        /// should cost a stat, not a parse.
        /// </summary>
        public static Night TonightForValidate(DateTime nowUtc, IProfileService profileService,
            string? configPath, out Zone zone)
        {
            var config = string.IsNullOrWhiteSpace(configPath)
                ? null
                : configCache.Get(configPath, p => ReadConfig(p, retry: false), out _);
            zone = SiteZone(config,
                NightFrontSiteNear.ReadProfile(profileService) is { } profile ? profile.Site : null,
                pcZone: null);
            return At(nowUtc, zone.Info);
        }

        /// <summary>
        /// The gate's verdict on one plan file, through the file's metadata cache. A
        /// file that cannot be read is not cached and is read again on the next poll.
        /// </summary>
        public static string? WhyNotTonightFileForValidate(string path, Night tonight, Zone zone, DateTime nowUtc)
        {
            var span = planSpanCache.Get(path, static p =>
            {
                try { return SpanOf(File.ReadAllText(p)); }
                catch (Exception) { return null; }
            }, out var found);
            // A missing file, or one whose read failed, raises no objection.
            return found && span is { } read ? WhyNotTonight(read, tonight, zone, nowUtc) : null;
        }

        /// <summary>
        /// Tonight in the site's zone, from the config at configPath and NINA's
        /// profile location. With retry, the config read waits out a file that is
        /// still being written.
        /// </summary>
        public static Night Tonight(DateTime nowUtc, IProfileService profileService,
            string? configPath, bool retry, out Zone zone)
        {
            var config = ReadConfig(configPath, retry);
            var location = NightFrontSiteNear.ReadProfile(profileService);
            zone = SiteZone(config, location?.Site, pcZone: null);
            return At(nowUtc, zone.Info);
        }

        /// <summary>
        /// The config file as a JSON object, or null when it is missing or cannot be
        /// read. With retry, a failed read is tried again after each of the sequencer's
        /// read-retry delays.
        /// </summary>
        internal static JObject? ReadConfig(string? configPath, bool retry)
        {
            if (string.IsNullOrWhiteSpace(configPath))
                return null;

            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(configPath))
                        return JToken.Parse(File.ReadAllText(configPath)) as JObject;
                }
                catch (Exception)
                {
                    // A held, torn or unreadable file: the delayed retry below is the first
                    // defence; a file that stays unreadable then is declined by each caller.
                }
                // With retry, there are delays + 1 reads in all. Three delays give four reads,
                // with a sleep before each retry.
                if (!retry || attempt >= NightFrontSiteNear.ReadRetryDelays.Length)
                    return null;
                Thread.Sleep(NightFrontSiteNear.ReadRetryDelays[attempt]);
            }
        }

        /// <summary>
        /// The keys that hold a plan's dated UTC times.
        /// </summary>
        private static readonly string[] DatedKeys =
        {
            "NightFrontTimeUtc", "NightFrontUntilUtc",
            "NightFrontWindowStartUtc", "NightFrontWindowEndUtc",
        };

        /// <summary>
        /// An observing night: its site date and the UTC instants of the noons that
        /// open and close it.
        /// </summary>
        public readonly record struct Night(DateTime Date, DateTime StartUtc, DateTime EndUtc)
        {
            public string Token => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The zone a night is reckoned in, with the grounds for the log and how it was
        /// found.
        /// </summary>
        public readonly record struct Zone(TimeZoneInfo Info, string Source, bool FromSite = false,
            bool UnknownId = false, bool PcStandIn = false);

        /// <summary>
        /// One file's parsed value, kept against its path, write time and length, so an
        /// unchanged file is not parsed again. A null parse is not kept.
        /// </summary>
        internal sealed class FileStampCache<T>
        {
            private (string Path, DateTime WrittenUtc, long Length) stamp;
            private T? value;
            private bool has;
            internal int Parses;
            private readonly object gate = new();

            internal T? Get(string path, Func<string, T?> parse, out bool found)
            {
                found = false;
                FileInfo info;
                try
                {
                    info = new FileInfo(path);
                    // A missing file leaves found false and the cache untouched.
                    if (!info.Exists) return default;
                }
                catch (Exception)
                {
                    return default;
                }
                found = true;
                var current = (path, info.LastWriteTimeUtc, info.Length);
                lock (gate)
                {
                    // An unchanged file is recognised by path, write time and length together.
                    if (has && current.Equals(stamp)) return value;
                }
                // Parses counts every parse attempt, failed ones included.
                Interlocked.Increment(ref Parses);
                // The parse runs outside the lock, so two threads may parse the same file at once.
                // The last to finish is the one stored.
                var parsed = parse(path);
                // A null parse is not stored, so an unreadable file is parsed again on the next
                // call.
                if (parsed is not null)
                {
                    lock (gate)
                    {
                        stamp = current;
                        value = parsed;
                        has = true;
                    }
                }
                return parsed;
            }
        }

        private sealed class RestoreFlow : IDisposable
        {
            private readonly Action undo;

            public RestoreFlow(Action undo) => this.undo = undo;

            public void Dispose() => undo();
        }

        /// <summary>
        /// The registered config's site zone. It is checked at most once per
        /// <see cref="RecheckInterval"/>; after the first read the check runs on the
        /// refresh runner and the last zone is answered meanwhile.
        /// </summary>
        internal sealed class ZoneSource
        {
            private readonly Func<string?>? configPath;
            private readonly Func<NightFrontSite?>? profileSite;
            private readonly Func<DateTime> realUtcNow;
            private readonly TimeZoneInfo? pcZone;
            private readonly Func<string, TimeZoneInfo?>? findZone;
            private readonly Action<Action>? refreshRunner;
            private Zone? zone;
            private (string Path, DateTime WrittenUtc, long Length, NightFrontSite? Site) stamp;
            private DateTime checkedAtUtc;
            private bool refreshing;
            private long readsStarted;
            private long readPublished;
            private readonly object gate = new();

            internal ZoneSource(Func<string?>? configPath, Func<NightFrontSite?>? profileSite,
                Func<DateTime>? realUtcNow = null, TimeZoneInfo? pcZone = null,
                Func<string, TimeZoneInfo?>? findZone = null, Action<Action>? refreshRunner = null)
            {
                this.configPath = configPath;
                this.profileSite = profileSite;
                this.realUtcNow = realUtcNow ?? (() => DateTime.UtcNow);
                this.pcZone = pcZone;
                this.findZone = findZone;
                this.refreshRunner = refreshRunner;
            }

            internal Zone Read()
            {
                Zone current;
                lock (gate)
                {
                    var now = realUtcNow();
                    // The cache is trusted only while the clock has not moved back past the last
                    // check. A clock set back forces a fresh check instead of answering for a
                    // negative age.
                    if (zone.HasValue && now >= checkedAtUtc && now - checkedAtUtc < RecheckInterval)
                        return zone.Value;
                    // The check time is set before reading. Once a zone exists, callers within the
                    // next interval answer it rather than starting a second read. Before the first
                    // zone exists, concurrent callers each read on their own thread.
                    checkedAtUtc = now;
                    if (!zone.HasValue || refreshRunner == null)
                    {
                        current = default;
                    }
                    else
                    {
                        // At most one background refresh runs at a time. Callers arriving
                        // meanwhile answer the last zone.
                        if (refreshing)
                            return zone.Value;
                        refreshing = true;
                        current = zone.Value;
                    }
                }
                // No zone yet, or no runner: read it on this thread.
                if (current.Info == null)
                    return Refresh();
                try
                {
                    refreshRunner!(() =>
                    {
                        try
                        {
                            Refresh();
                        }
                        catch (Exception)
                        {
                            // The last zone stands until the next check.
                        }
                        finally
                        {
                            lock (gate) refreshing = false;
                        }
                    });
                }
                catch (Exception)
                {
                    // If the runner itself throws, the flag is cleared here. Otherwise every later
                    // check would answer the last zone and never read again.
                    lock (gate) refreshing = false;
                }
                // This is the zone known before the refresh. The refresh's result shows up on a
                // later Read.
                return current;
            }

            private Zone Refresh()
            {
                long read;
                Zone? previous;
                (string Path, DateTime WrittenUtc, long Length, NightFrontSite? Site) previousStamp;
                Zone result;
                (string Path, DateTime WrittenUtc, long Length, NightFrontSite? Site) resultStamp;
                lock (gate)
                {
                    read = ++readsStarted;
                    previous = zone;
                    previousStamp = stamp;
                }
                try
                {
                    var path = configPath?.Invoke();
                    var site = profileSite?.Invoke();
                    // Length -1 marks a path that is blank or names no file. A later file that
                    // exists can never match this stamp.
                    var current = (Path: path ?? string.Empty, WrittenUtc: DateTime.MinValue, Length: -1L, Site: site);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        var info = new FileInfo(path);
                        if (info.Exists)
                            current = (path, info.LastWriteTimeUtc, info.Length, site);
                    }
                    // The stamp holds NINA's site as well as the file's path, write time and
                    // length. A changed profile location forces a fresh read even when the file is
                    // unchanged.
                    if (previous.HasValue && current.Equals(previousStamp))
                        return previous.Value;
                    var config = ReadConfig(path, retry: false);
                    // A config that cannot be read now keeps the zone already found.
                    if (config is null && previous.HasValue)
                        return previous.Value;
                    result = SiteZone(config, site, pcZone, findZone);
                    // Only a config that was read, or one that is not there, is
                    // remembered by its stamp.
                    resultStamp = config is not null || current.Length < 0 ? current : default;
                }
                catch (Exception e)
                {
                    // Once a zone is known, a failed refresh keeps it silently. Only a failure
                    // before any zone is found is logged.
                    if (previous.HasValue)
                        return previous.Value;
                    var pc = pcZone ?? TimeZoneInfo.Local;
                    Logger.Warning($"NightFront: could not read the site's time zone ({e.Message}); the observing night is this computer's own.");
                    result = new Zone(pc, $"this computer's zone ({pc.Id})");
                    resultStamp = default;
                }
                bool changed;
                // Reads are numbered as they start, and one that finishes after a later-numbered
                // read has published gives way to it. For example, read 3 publishes, then a slow
                // read 2 finishes: 2 < 3, so read 2 answers read 3's zone and does not overwrite
                // it.
                lock (gate)
                {
                    // A later read has already published: it stands.
                    if (read < readPublished && zone.HasValue)
                        return zone.Value;
                    readPublished = read;
                    // Only a change of zone id or base offset is logged. A new Source text for the
                    // same zone replaces the stored zone without a log line.
                    changed = !zone.HasValue
                              || zone.Value.Info.Id != result.Info.Id
                              || zone.Value.Info.BaseUtcOffset != result.Info.BaseUtcOffset;
                    zone = result;
                    stamp = resultStamp;
                }
                if (changed)
                    Logger.Info("NightFront: the observing night (noon to noon) is reckoned in " + result.Source + ".");
                // This runs on every refresh. WarnStandInOncePerNight keeps the warning to once
                // per night and zone.
                WarnStandInOncePerNight(result, At(realUtcNow(), result.Info));
                return result;
            }
        }

        /// <summary>
        /// The first and last of a plan's dated times; Judged is false when the plan
        /// names none or could not be read.
        /// </summary>
        internal readonly record struct DatedSpan(DateTime First, DateTime Last, bool Judged);
    }
}
