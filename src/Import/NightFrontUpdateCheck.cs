using System;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// A newer plugin release on offer, with the wording the surfaces show.
    /// </summary>
    public sealed class NightFrontUpdateOffer
    {
        public NightFrontUpdateOffer(string version, string notesUrl, string installerUrl)
        {
            Version      = version;
            NotesUrl     = notesUrl;
            InstallerUrl = installerUrl;
        }

        /// <summary>The offered release's version.</summary>
        public string Version { get; }

        /// <summary>The release's notes address, or null.</summary>
        public string NotesUrl { get; }

        /// <summary>The release installer's address, or null.</summary>
        public string InstallerUrl { get; }

        /// <summary>The one line announcing the offer.</summary>
        public string Line => string.Format(CultureInfo.InvariantCulture,
            "NightFront plugin {0} is available — close NINA, then run the installer.", Version);
    }

    /// <summary>
    /// The outcome of reading the manifest: its text, or the failure in words.
    /// </summary>
    public sealed class NightFrontFetchResult
    {
        private NightFrontFetchResult(string text, string failure)
        {
            Text    = text;
            Failure = failure;
        }

        /// <summary>The manifest text, or null when the read failed.</summary>
        public string Text { get; }

        /// <summary>Why the read failed, or null when it succeeded.</summary>
        public string Failure { get; }

        /// <summary>Whether the read produced text.</summary>
        public bool IsOk => Text != null;

        /// <summary>
        /// A null body becomes empty text so a successful read always has IsOk true.
        /// </summary>
        public static NightFrontFetchResult Ok(string text) =>
            new NightFrontFetchResult(text ?? string.Empty, null);

        /// <summary>
        /// Failure is never blank, so log lines always carry a reason.
        /// </summary>
        public static NightFrontFetchResult Failed(string reason) =>
            new NightFrontFetchResult(null, string.IsNullOrWhiteSpace(reason) ? "unknown failure" : reason);
    }

    /// <summary>
    /// Where the update manifest is read from, and the decision it leads to.
    /// </summary>
    public static class NightFrontUpdateCheck
    {
        /// <summary>Where the newest plugin release is named.</summary>
        public const string DefaultUrl = "https://updates.example/latest.json";

        /// <summary>The environment variable that overrides the manifest address.</summary>
        public const string UrlVariable = "NIGHTFRONT_UPDATE_URL";

        /// <summary>
        /// The address to ask — read per call so a manifest move never means a rebuild.
        /// </summary>
        public static string ManifestUrl(Func<string, string> readVariable = null)
        {
            string overridden = null;
            // A throwing reader falls back to the default address instead of failing the check.
            try { overridden = (readVariable ?? Environment.GetEnvironmentVariable)(UrlVariable)?.Trim(); }
            catch (Exception) { /* a variable is an override, never the way in */ }
            // A variable that is only whitespace trims to empty and is ignored.
            if (!string.IsNullOrEmpty(overridden)) return overridden;
            return DefaultUrl;
        }

        /// <summary>
        /// How the checker introduces itself when reading the manifest.
        /// </summary>
        public static string UserAgent(string runningVersion)
        {
            // A malformed running version is sent as "unknown", so arbitrary text never reaches
            // the header.
            var running = NightFrontVersion.Parse(runningVersion) != null ? runningVersion.Trim() : "unknown";
            return "NightFront-NINA-plugin/" + running;
        }

        /// <summary>
        /// The full decision for a fetched manifest, in one place: the offer when the manifest names a
        /// plugin release this copy of the plugin does not already have, otherwise nothing.
        /// </summary>
        public static NightFrontUpdateOffer Decide(string manifestText, string runningVersion) =>
            OfferFor(NightFrontUpdateManifest.ReadPlugin(manifestText), runningVersion);

        /// <summary>
        /// The decision once the manifest has been read — callers that already hold the parsed
        /// release pass it here rather than reading the manifest a second time.
        /// </summary>
        public static NightFrontUpdateOffer OfferFor(NightFrontPluginRelease release, string runningVersion)
        {
            // No offer when the release is missing, either version is malformed, or it is not
            // strictly newer; an equal version offers nothing.
            if (release == null || !NightFrontVersion.IsNewer(release.Version, runningVersion)) return null;
            return new NightFrontUpdateOffer(release.Version, release.NotesUrl, release.InstallerUrl);
        }
    }

    /// <summary>
    /// The newest plugin release the manifest names, with the release's own installer address
    /// for the person to close NINA and run.
    /// </summary>
    public sealed class NightFrontPluginRelease
    {
        public NightFrontPluginRelease(string version, string notesUrl, string installerUrl)
        {
            Version      = version;
            NotesUrl     = notesUrl;
            InstallerUrl = installerUrl;
        }

        /// <summary>The release as the manifest names it, trimmed (e.g. "3.30.0.0").</summary>
        public string Version { get; }

        /// <summary>The release's notes address, or null when the manifest names none.</summary>
        public string NotesUrl { get; }

        /// <summary>
        /// The release installer's address — kind <c>msi</c>, platform <c>windows</c> — or null
        /// when the manifest names no such https asset. Matched by KIND, never by file name.
        /// </summary>
        public string InstallerUrl { get; }
    }

    /// <summary>
    /// Reading the plugin release the manifest names. Does no network; knows nothing of NINA.
    /// </summary>
    public static class NightFrontUpdateManifest
    {
        /// <summary>The one manifest schema this copy of the plugin reads.</summary>
        public const int Schema = 1;

        /// <summary>The installer platform this plugin looks for.</summary>
        public const string InstallerPlatform = "windows";

        /// <summary>The installer kind this plugin looks for.</summary>
        public const string InstallerKind     = "msi";

        /// <summary>Parses the manifest, with any leading byte-order mark removed.</summary>
        private static JObject Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // A leading byte-order mark is stripped so the JSON reader accepts files saved with
            // one.
            using (var theReader = new JsonTextReader(new System.IO.StringReader(text.TrimStart('\uFEFF'))))
                return JToken.ReadFrom(theReader) as JObject;
        }

        /// <summary>The newest plugin release the manifest names, or null when it carries none.</summary>
        public static NightFrontPluginRelease ReadPlugin(string text)
        {
            try
            {
                JObject root = Parse(text);
                // Only an integer schema equal to Schema is read; 1.0 or "1" is refused.
                if (root == null || !IsSchema(root["schema"])) return null;
                var plugin = root["plugin"] as JObject;
                if (plugin == null) return null;

                string version = StringOf(plugin["version"])?.Trim();
                // A release without a well-formed dotted version gives no offer at all.
                if (NightFrontVersion.Parse(version) == null) return null;
                string notes                = StringOf(plugin["notes"])?.Trim();
                // A notes address that is not https is dropped, not rejected with the release.
                if (!IsHttps(notes)) notes  = null;

                // A missing installer still yields a release; the notice then hides the download
                // button.
                return new NightFrontPluginRelease(version, notes, InstallerUrlOf(plugin["installers"]));
            }
            catch (Exception) { return null; /* no parseable claim means no notice, never a crash */ }
        }

        /// <summary>Only an https address leaves the machine — an update notice never asks for plaintext HTTP.</summary>
        public static bool IsHttps(string url) =>
            !string.IsNullOrWhiteSpace(url)
            && Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            && !string.IsNullOrEmpty(uri.Host);

        private static bool IsSchema(JToken token)
        {
            var value = token as JValue;
            // Convert.ToInt64 stays safe because the type check admits integers only.
            return value != null && value.Type == JTokenType.Integer
                && Convert.ToInt64(value.Value, CultureInfo.InvariantCulture) == Schema;
        }

        private static string InstallerUrlOf(JToken installers)
        {
            var asset = installers as JArray;
            if (asset == null) return null;
            // The first entry matching both platform and kind with an https url wins; later ones
            // are ignored.
            foreach (JToken entry in asset)
            {
                var candidate = entry as JObject;
                if (candidate == null) continue;
                // Platform and kind compare ordinally, so "Windows" or "MSI" do not match.
                if (!string.Equals(StringOf(candidate["platform"]), InstallerPlatform, StringComparison.Ordinal)) continue;
                if (!string.Equals(StringOf(candidate["kind"]), InstallerKind, StringComparison.Ordinal)) continue;
                string url = StringOf(candidate["url"])?.Trim();
                if (IsHttps(url)) return url;
            }
            return null;
        }

        private static string StringOf(JToken token)
        {
            var value = token as JValue;
            // Only JSON strings count; numbers or booleans under a key read as absent.
            return value != null && value.Type == JTokenType.String ? (string)value.Value : null;
        }
    }

    /// <summary>
    /// Dotted release versions, compared as numbers rather than text, so "9.97" reads
    /// older than "9.119".
    /// </summary>
    public static class NightFrontVersion
    {
        /// <summary>
        /// One to eight numeric fields; \z rather than $ so a trailing newline is not accepted.
        /// </summary>
        private static readonly Regex Shape = new Regex(@"^[0-9]+(\.[0-9]+){0,7}\z",
                                                        RegexOptions.CultureInvariant);

        /// <summary>A version's numeric fields, or null when the text isn't one.</summary>
        public static int[] Parse(string text)
        {
            string trimmed = text?.Trim();
            if (string.IsNullOrEmpty(trimmed) || !Shape.IsMatch(trimmed)) return null;

            string[] fields = trimmed.Split('.');
            var numbers = new int[fields.Length];
            for (int index = 0; index < fields.Length; index++)
                if (!int.TryParse(fields[index], NumberStyles.None,
                                  CultureInfo.InvariantCulture, out numbers[index]))
                    return null;
            return numbers;
        }

        /// <summary>
        /// Negative when <paramref name="a"/> is older, zero when they agree, positive when
        /// it is newer, with shorter versions padding with zeros.
        /// </summary>
        public static int Compare(int[] a, int[] b)
        {
            int length = Math.Max(a.Length, b.Length);
            for (int index = 0; index < length; index++)
            {
                int left  = index < a.Length ? a[index] : 0;
                int right = index < b.Length ? b[index] : 0;
                // Fields compare as numbers, so 9.97 is older than 9.119, and 1.2 equals 1.2.0.
                if (left != right) return left < right ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// True when both are well-formed and <paramref name="candidate"/> is the newer of
        /// the two.
        /// </summary>
        public static bool IsNewer(string candidate, string running) =>
            Parse(candidate) is int[] first && Parse(running) is int[] second && Compare(first, second) > 0;
    }
}
