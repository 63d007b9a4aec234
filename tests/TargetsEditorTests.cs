/*
 * Drives the targets editor against a config.json written into a fresh temp folder, using
 * PlannerStandIn.Path as its command-line planner and one FakeFraming object as both the Framing
 * Assistant and the application mediator. Commands run through their async relay interfaces and
 * are awaited. Each assertion re-reads the file from disk, so it checks what the planner actually
 * wrote and not only the rows and status the editor shows. The editor reads the config path
 * through a delegate over the mutable configSetting field, which lets a test change the configured
 * source after the editor exists.
 */
using CommunityToolkit.Mvvm.Input;
using NINA.Astrometry;
using NINA.Core.Enum;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using Newtonsoft.Json.Linq;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class TargetsEditorTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and config.
        /// Dispose deletes the folder recursively.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("nightfront-editor-").FullName;
        private readonly string configPath;
        private readonly FakeFraming framing = new FakeFraming();
        /// <summary>
        /// The editor reads this field through a lambda at call time, not at construction.
        /// WritesAreRefusedForAnotherFileOrTheExportSnapshot relies on that when it empties the
        /// field mid-test.
        /// </summary>
        private string configSetting;

        public TargetsEditorTests() {
            configPath = Path.Combine(folder, "config.json");
            configSetting = configPath;
            File.WriteAllText(configPath, """
                {"targets": [
                  {"name": "M 31", "targetId": "t1", "category": "ACTIVE", "raDeg": 10.68, "decDeg": 41.27, "rotationAngleDeg": 30,
                   "filters": [{"type": "L", "exposureSeconds": 300, "gain": 100, "subframes": 20}]},
                  {"name": "V Panel 1", "mosaicName": "V", "mosaicId": "m1", "category": "ACTIVE", "raDeg": 312.0, "decDeg": 30.0, "rotationAngleDeg": 0},
                  {"name": "V Panel 2", "mosaicName": "V", "mosaicId": "m1", "category": "PLANNED", "raDeg": 313.5, "decDeg": 30.0, "rotationAngleDeg": 0},
                  {"name": "WASP host", "category": "ACTIVE", "enabled": false, "transitHost": true, "raDeg": 100, "decDeg": 10},
                  {"name": "M 101", "category": "PLANNED", "raDeg": 210.8, "decDeg": 54.35}
                ]}
                """);
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// FakeFraming implements both IFramingAssistantVM and IApplicationMediator, so the same
        /// object is passed for both. CliPathProvider points the editor's planner calls at the
        /// built planner executable.
        /// </summary>
        private NightFrontTargetsEditor Editor() =>
            new NightFrontTargetsEditor(() => configSetting, () => folder, () => framing, () => null, () => framing) {
                CliPathProvider = () => PlannerStandIn.Path,
            };

        private static NightFrontTargetRow Header(IEnumerable<NightFrontTargetRow> rows, string name) =>
            rows.Single(r => r.IsHeader && r.TargetName == name);

        /// <summary>
        /// Parses the file afresh on each call, so it sees the latest write. Single throws if the
        /// name is missing or duplicated.
        /// </summary>
        private JObject Target(string name) =>
            JObject.Parse(File.ReadAllText(configPath))["targets"].OfType<JObject>().Single(t => (string)t["name"] == name);

        /// <summary>
        /// A null parameter selects the parameterless IAsyncRelayCommand. Any other value selects
        /// the row-typed command, and a command of the other shape throws InvalidCastException.
        /// Awaiting ExecuteAsync lets the planner write finish before anything is read back.
        /// </summary>
        private static Task Run(System.Windows.Input.ICommand command, object parameter = null) =>
            parameter == null ? ((IAsyncRelayCommand)command).ExecuteAsync(null) : ((IAsyncRelayCommand<NightFrontTargetRow>)command).ExecuteAsync((NightFrontTargetRow)parameter);

        [Fact]
        public async Task DisablingATargetReachesThePlannerAsUpdateTarget() {
            var editor = Editor();

            // M 31 has no "enabled" key in the config, so toggling it writes enabled:false and
            // dims its header.
            await Run(editor.EnableCommand, Header(editor.ActiveRows, "M 31"));

            Assert.False((bool)Target("M 31")["enabled"]);
            Assert.True(Header(editor.ActiveRows, "M 31").IsDimmed);
            Assert.Equal("Updated 'M 31': disabled.", editor.Status);
        }

        [Fact]
        public void RowsGroupMosaicsInTheirFirstPanelsColumnAndKeepExpansionAcrossReload() {
            var editor = Editor();

            // The mosaic sits in the Active column with both panels, the Planned one named as such.
            Assert.Equal(new[] { "M 31", "L", "V", "V Panel 1", "V Panel 2", "WASP host" }, editor.ActiveRows.Select(r => r.Filter ?? r.TargetName));
            Assert.Contains("Planned", Header(editor.ActiveRows, "V Panel 2").CaptionLine);
            Assert.Equal(new[] { "M 101" }, editor.PlannedRows.Select(r => r.TargetName));
            // A marked transit host carries no move toggle.
            Assert.False(Header(editor.ActiveRows, "WASP host").ShowMoveToPlanned);

            // Reload rebuilds the rows, so expansion is carried over by target, not by row object.
            // The L row is visible again only because its header is expanded.
            Header(editor.ActiveRows, "M 31").IsExpanded = true;
            editor.Reload();

            Assert.True(Header(editor.ActiveRows, "M 31").IsExpanded);
            Assert.True(editor.ActiveRows.Single(r => r.Filter == "L").RowVisible);
        }

        [Fact]
        public async Task RequestedEditsHoldOtherChangesUntilSaved() {
            var editor = Editor();
            // A pending subframe edit blocks the Move: the status starts "Save or Reload" and the
            // file keeps ACTIVE. Save writes the requested 30 into filters[0].planned and clears
            // HasUnsavedEdits, after which the same Move succeeds.
            editor.ActiveRows.Single(r => r.Filter == "L").RequestedSubframes = 30;
            Assert.True(editor.HasUnsavedEdits);

            await Run(editor.MoveCommand, Header(editor.ActiveRows, "M 31"));
            Assert.StartsWith("Save or Reload", editor.Status);
            Assert.Equal("ACTIVE", (string)Target("M 31")["category"]);

            await Run(editor.SaveCommand);
            Assert.Equal(30, (int)Target("M 31")["filters"][0]["planned"]);
            Assert.False(editor.HasUnsavedEdits);

            await Run(editor.MoveCommand, Header(editor.ActiveRows, "M 31"));
            Assert.Equal("PLANNED", (string)Target("M 31")["category"]);
            Assert.Contains(editor.PlannedRows, r => r.TargetName == "M 31");
        }

        [Fact]
        public async Task WritesAreRefusedForAnotherFileOrTheExportSnapshot() {
            var editor = Editor();
            // The setting is emptied and a session-config.json copy is placed beside the original
            // before the editor is told its source changed. Until Reload, writes get
            // ConfigChangedRefusal. After Reload they get SidecarRefusal. In both cases M 31 in
            // config.json keeps no enabled key.
            configSetting = string.Empty;
            File.Copy(configPath, Path.Combine(folder, "session-config.json"));
            editor.NoteConfigSourceChanged();

            await Run(editor.EnableCommand, Header(editor.ActiveRows, "M 31"));
            Assert.Equal(NightFrontTargetsEditor.ConfigChangedRefusal, editor.Status);

            editor.Reload();
            await Run(editor.EnableCommand, Header(editor.ActiveRows, "M 31"));
            Assert.Equal(NightFrontTargetsEditor.SidecarRefusal, editor.Status);
            Assert.Null(Target("M 31")["enabled"]);
        }

        [Fact]
        public async Task FrameShowsTheTargetAndSaysWhetherItLanded() {
            var editor = Editor();

            // FakeFraming records the tab it was sent to and the object it was given. The 30 comes
            // from M 31's rotationAngleDeg in the config.
            await Run(editor.FrameCommand, Header(editor.ActiveRows, "M 31"));
            Assert.StartsWith("Framed 'M 31'", editor.Status);
            Assert.Equal(ApplicationTab.FRAMINGASSISTANT, framing.Tab);
            Assert.Equal(30, framing.DSO.RotationPositionAngle);

            // No sky image: nothing is drawn, and the Frame says so rather than "Framed".
            framing.Draws = false;
            // With Draws false, SetCoordinates returns false and leaves no rectangle, and the
            // status reports the failed load.
            await Run(editor.FrameCommand, Header(editor.ActiveRows, "M 31"));
            Assert.Contains("the sky image did not load", editor.Status);
        }

        [Fact]
        public async Task FrameOfAMosaicDrawsTheGridThePlannerRecovers() {
            var editor = Editor();
            // Two panels at the same declination 1.5° apart in RA give one rectangle each. From
            // these the editor sets a 2 by 1 grid with overlap in percent, where FakeFraming
            // starts at 1 by 1 with no unit.
            framing.Panels = new[] { (312.0, 30.0), (313.5, 30.0) };

            await Run(editor.FrameCommand, editor.ActiveRows.Single(r => r.IsMosaicRow));

            Assert.StartsWith("Framed mosaic 'V'", editor.Status);
            Assert.Equal((2, 1), (framing.HorizontalPanels, framing.VerticalPanels));
            Assert.Equal("%", framing.OverlapUnit);
        }

        [Fact]
        public async Task PreviewedFramingIsCreatedThenUpdatedInTheConfig() {
            var editor = Editor();
            editor.TemplateName = "LRGB";
            // Preview reads the search box name and the DSO last set on the framing object. It
            // finds no nearby candidate, so Create adds a new target with the editor's template
            // name.
            framing.Search.TargetName = "NGC 7000";
            await framing.SetCoordinates(new DeepSkyObject("NGC 7000", new Coordinates(314.7, 44.3, Epoch.J2000, Coordinates.RAType.Degrees), string.Empty, null) { RotationPositionAngle = 90 });

            await Run(editor.PreviewCommand);
            Assert.Empty(editor.NearbyCandidates);
            await Run(editor.CreateCommand);
            Assert.Equal(314.7, (double)Target("NGC 7000")["raDeg"], 6);
            Assert.Equal("LRGB", (string)Target("NGC 7000")["templateName"]);
            Assert.Contains(editor.ActiveRows, r => r.TargetName == "NGC 7000");

            // The moved position and new angle are previewed again. Now the NGC 7000 written above
            // is the selected nearby entry, and Update overwrites its raDeg and rotationAngleDeg
            // rather than adding a second target.
            await framing.SetCoordinates(new DeepSkyObject("NGC 7000", new Coordinates(314.9, 44.2, Epoch.J2000, Coordinates.RAType.Degrees), string.Empty, null) { RotationPositionAngle = 95 });
            await Run(editor.PreviewCommand);
            Assert.Equal("NGC 7000", editor.SelectedNearby.Name);
            await Run(editor.UpdateCommand);

            Assert.Equal(314.9, (double)Target("NGC 7000")["raDeg"], 6);
            Assert.Equal(95, (double)Target("NGC 7000")["rotationAngleDeg"], 6);
        }

        [Fact]
        public void TonightsFeasibilityReportCaptionsTheTargetsAndAnotherNightsDoesNot() {
            // The report's nightDate is written in the same yyyy-MM-dd form the editor compares
            // against the night Tonight computes for this config.
            var tonight = NightFrontSiteNight.Tonight(DateTime.UtcNow, null, configPath, false, out _).Date;
            void Report(DateTime night) => File.WriteAllText(Path.Combine(folder, "nightfront_feasibility.json"), new JObject {
                ["status"] = "ok",
                ["nightDate"] = night.ToString("yyyy-MM-dd"),
                ["targets"] = new JArray(new JObject { ["name"] = "M 31", ["schedulable"] = true, ["feasibleSeconds"] = 5400 }),
            }.ToString());

            Report(tonight);
            var editor = Editor();
            // 5400 feasible seconds divided by 3600 gives the 1.5 h in the caption.
            Assert.Equal("imageable 1.5 h", Header(editor.ActiveRows, "M 31").FeasibilityCaption);
            Assert.Contains("1 target diagnosed", editor.FeasibilityLine);

            // A report dated the previous night is ignored after Reload, so both the caption and
            // the summary line come back empty.
            Report(tonight.AddDays(-1));
            editor.Reload();
            Assert.Equal(string.Empty, Header(editor.ActiveRows, "M 31").FeasibilityCaption);
            Assert.Equal(string.Empty, editor.FeasibilityLine);
        }

        /// <summary>
        /// The Framing Assistant as the host runs it once its sky image has loaded: it draws one camera
        /// panel where it is sent, or the mosaic's panels where a test places them.
        /// </summary>
        private sealed class FakeFraming : IFramingAssistantVM, IApplicationMediator {
            public bool Draws = true;
            public (double Ra, double Dec)[] Panels;
            public ApplicationTab? Tab;
            public DeepSkyObjectSearchVM Search { get; } = new DeepSkyObjectSearchVM();
            public DeepSkyObject DSO { get; private set; }
            public DeepSkyObjectSearchVM DeepSkyObjectSearchVM => Search;
            public FramingRectangle Rectangle { get; private set; }
            public bool RectangleCalculated => Rectangle != null;
            public IEnumerable<FramingRectangle> CameraRectangles { get; private set; } = Array.Empty<FramingRectangle>();
            public int HorizontalPanels { get; set; } = 1;
            public int VerticalPanels { get; set; } = 1;
            public double OverlapPercentage { get; set; }
            public string OverlapUnit { get; set; }
            public double OverlapPixels { get; set; }
            public int CameraWidth => 6000;
            public int CameraHeight => 4000;
            public double CameraPixelSize => 3.76;
            public double FocalLength => 400;

            /// <summary>
            /// The DSO is stored even when nothing is drawn, so a failed frame still shows what was
            /// sent. Clearing Rectangle makes RectangleCalculated false.
            /// </summary>
            public Task<bool> SetCoordinates(DeepSkyObject dso) {
                DSO = dso;
                if (!Draws) {
                    Rectangle = null;
                    CameraRectangles = Array.Empty<FramingRectangle>();
                    return Task.FromResult(false);
                }
                Rectangle = new FramingRectangle { Coordinates = dso.Coordinates, DSOPositionAngle = dso.RotationPositionAngle };
                // With no Panels set, a single rectangle is drawn at the object's own coordinates.
                // Otherwise there is one rectangle per panel, with Id equal to its index and the
                // object's position angle.
                CameraRectangles = (Panels ?? new[] { (dso.Coordinates.RADegrees, dso.Coordinates.Dec) })
                    .Select((p, i) => new FramingRectangle { Id = i, Coordinates = new Coordinates(p.Item1, p.Item2, Epoch.J2000, Coordinates.RAType.Degrees), DSOPositionAngle = dso.RotationPositionAngle })
                    .ToList();
                return Task.FromResult(true);
            }

            public void ChangeTab(ApplicationTab tab) => Tab = tab;
        }
    }
}
