/*
 * Covers the update check, the canonical forms of option values and opening the plugin guide.
 * Update tests write a manifest into a temporary folder and read it through a file URI, so
 * NightFrontManifestFetcher and NightFrontUpdateCheck.Decide run without a network.
 */
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class OptionsTests : IDisposable {
        private readonly string folder = Directory.CreateTempSubdirectory("nightfront-options-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// The manifest starts with a byte order mark, uses schema 1, and lists two Windows
        /// installers of which only the second uses https.
        /// </summary>
        private string Manifest(string version) {
            var path = Path.Combine(folder, "latest.json");
            File.WriteAllText(path, "\uFEFF{\"schema\": 1, \"plugin\": {\"version\": \"" + version + "\", \"notes\": \"https://notes.example/" + version + "\", "
                + "\"installers\": [{\"platform\": \"windows\", \"kind\": \"msi\", \"url\": \"http://plain.example/a.msi\"}, {\"platform\": \"windows\", \"kind\": \"msi\", \"url\": \"https://dl.example/a.msi\"}]}}");
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>The manifest named by NIGHTFRONT_UPDATE_URL, read from a file:// address, decided against the running version.</summary>
        private static async Task<NightFrontUpdateOffer> Check(string address, string running) {
            // The lookup returns the address padded with spaces, and only for UrlVariable, so
            // ManifestUrl must trim it for the fetch to succeed.
            var url = NightFrontUpdateCheck.ManifestUrl(name => name == NightFrontUpdateCheck.UrlVariable ? " " + address + " " : null);
            var fetched = await NightFrontManifestFetcher.FetchAsync(url, NightFrontUpdateCheck.UserAgent(running), CancellationToken.None);
            Assert.True(fetched.IsOk, fetched.Failure);
            return NightFrontUpdateCheck.Decide(fetched.Text, running);
        }

        [Fact]
        public async Task NewerManifestYieldsAnOfferAndAnOlderOneNone() {
            // Versions compare part by part as numbers, so 3.10.0 beats 3.9.2.0. The offer takes
            // the https installer, not the plain http one.
            var offer = await Check(Manifest("3.10.0"), "3.9.2.0");
            Assert.Equal("3.10.0", offer.Version);
            Assert.Equal("https://dl.example/a.msi", offer.InstallerUrl);
            Assert.Equal("https://notes.example/3.10.0", offer.NotesUrl);

            Assert.Null(await Check(Manifest("3.9.2"), "3.9.2.0"));
            Assert.Null(await Check(Manifest("3.9.10"), "3.10"));
        }

        [Fact]
        public async Task ManifestAddressFallsBackAndAnUnreadableOneIsAFailure() {
            // A blank variable falls back to DefaultUrl.
            Assert.Equal(NightFrontUpdateCheck.DefaultUrl, NightFrontUpdateCheck.ManifestUrl(_ => "  "));
            var missing = await NightFrontManifestFetcher.FetchAsync(new Uri(Path.Combine(folder, "none.json")).AbsoluteUri, "agent", CancellationToken.None);
            Assert.False(missing.IsOk);
            var tooLarge = Path.Combine(folder, "big.json");
            // One byte over MaxBytes is refused with a "larger than" failure.
            File.WriteAllText(tooLarge, new string(' ', NightFrontManifestFetcher.MaxBytes + 1));
            Assert.Contains("larger than", (await NightFrontManifestFetcher.FetchAsync(new Uri(tooLarge).AbsoluteUri, "agent", CancellationToken.None)).Failure);
            // An unknown schema yields no offer, however high the version.
            Assert.Null(NightFrontUpdateCheck.Decide("{\"schema\": 2, \"plugin\": {\"version\": \"99.0\"}}", "1.0"));
        }

        [Fact]
        public void SettingsReadBackInTheirCanonicalForms() {
            // The options page's combo boxes show whatever the settings file holds as one of their options.
            Assert.Equal(NightFrontPlanningMode.Greedy, NightFrontPlanningMode.Canonicalize("greedy (fast)"));
            Assert.Equal(NightFrontPlanningMode.Optimizer, NightFrontPlanningMode.Canonicalize("optimizer ga"));
            Assert.True(NightFrontPlanningMode.UsesStrategy("Proportional"));
            Assert.False(NightFrontPlanningMode.UsesStrategy(""));
            // Selection names match regardless of case and become a --plan-selection flag; unknown
            // names give no flag.
            Assert.Equal("--plan-selection=Max Quality", NightFrontPlanSelection.BuildFlagOrNull("max quality"));
            Assert.Null(NightFrontPlanSelection.BuildFlagOrNull("something else"));
            // Idle modes are trimmed before matching, and minutes are clamped to 5 through 1440.
            Assert.Equal(NightFrontIdleMountMode.Park, NightFrontIdleMountMode.Canonicalize(" park "));
            Assert.Equal((5, 1440, 30), (NightFrontIdleMountMode.ClampMinutes(-3), NightFrontIdleMountMode.ClampMinutes(5000), NightFrontIdleMountMode.ClampMinutes(30)));
        }

        [Fact]
        public void PluginGuideOpensBesideThePluginOrSaysWhereItShouldBe() {
            // The guide path is resolved from the plugin assembly's path.
            var path = NightFrontPluginGuide.ResolvePath(Path.Combine(folder, "RenvaLix.NINA.Nightfront.dll"));
            string opened = null;
            // While the file is missing, Open returns a message naming the expected path and never
            // calls the opener.
            Assert.StartsWith("The plugin guide was not found. It should be at " + path, NightFrontPluginGuide.Open(path, p => opened = p));
            Assert.Null(opened);

            File.WriteAllText(path, "%PDF");
            // Once the file exists, Open hands its path to the opener and returns null; an opener
            // that throws yields the viewer message.
            Assert.Null(NightFrontPluginGuide.Open(path, p => opened = p));
            Assert.Equal(path, opened);
            Assert.Contains("No PDF viewer could be opened", NightFrontPluginGuide.Open(path, _ => throw new InvalidOperationException("none")));
        }
    }
}
