/*
 * Checks that composing the plug-in manifest through MEF registers the filter-offsets focuser
 * consumer and committer on the focuser and filter-wheel mediators it is given, and that Teardown
 * removes them again. The container is built over the Nightfront type alone and is fed the host's
 * mediators and view models as exported values before the manifest is requested. Composition may
 * fail inside the activity log's constructor where WPF cannot load. In that case the test still
 * checks the registrations and then undoes them by hand, because they live in static fields that
 * other tests in the "NightFront settings" collection also read.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Mediator;
using NINA.Plugin.Interfaces;
using NINA.Profile;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Interfaces.Mediator;
using NINA.Sequencer.Mediator;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using NINA.WPF.Base.Mediator;
using NINA.WPF.Base.ViewModel;
using RenvaLix.NINA.Nightfront.Import;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>The plug-in's start: the host composes the manifest through MEF, and tears it down when it closes.</summary>
    [Collection("NightFront settings")]
    public class StartTests : DataFolderTests {
        public StartTests() : base("nightfront-start-") { }

        [Fact]
        public async Task TheManifestStartsTheFilterOffsetsServicesAndTeardownUnregistersThem() {
            var focuser = new FocuserMediator();
            var filterWheel = new FilterWheelMediator();
            // The catalog holds only the Nightfront part, so each import it has must be met by one
            // of the ComposeExportedValue calls below; a missing one makes GetExportedValue throw
            // before any consumer is registered.
            using var container = new CompositionContainer(new TypeCatalog(typeof(Nightfront)));
            container.ComposeExportedValue<IProfileService>(new ProfileService());
            container.ComposeExportedValue<IFramingAssistantVM>(new FramingAssistantVM());
            container.ComposeExportedValue<IApplicationMediator>(new ApplicationMediator());
            container.ComposeExportedValue<IFocuserMediator>(focuser);
            container.ComposeExportedValue<IFilterWheelMediator>(filterWheel);
            container.ComposeExportedValue<ISequenceMediator>(new SequenceMediator());
            container.ComposeExportedValue<ICameraMediator>(new CameraMediator());
            container.ComposeExportedValue<IWeatherDataMediator>(new WeatherDataMediator());
            container.ComposeExportedValue<ISafetyMonitorMediator>(new SafetyMonitorMediator());
            container.ComposeExportedValue<IImageSaveMediator>(new ImageSaveMediator());

            // Left null when composition throws, which is what routes the test to the manual
            // cleanup branch below instead of Teardown.
            IPluginManifest manifest = null;
            try {
                manifest = container.GetExportedValue<IPluginManifest>();
            } catch (CompositionException exception) {
                // Where WPF cannot load, the start stops at the activity log's constructor.
                var cause = exception.RootCauses[0];
                while (cause.InnerException != null) {
                    cause = cause.InnerException;
                }
                Assert.Contains("NightFrontActivityLog..ctor", cause.StackTrace);
            }

            // The recorder and the committer start before the activity log, and register either way.
            var consumer = Assert.Single(focuser.Consumers);
            Assert.Same(NightFrontFilterOffsetsServices.FocuserConsumer, consumer);
            Assert.Same(NightFrontFilterOffsetsServices.Committer, Assert.Single(filterWheel.Consumers));
            if (manifest != null) {
                await manifest.Teardown();
                Assert.Empty(focuser.Consumers);
                Assert.Empty(filterWheel.Consumers);
                // Teardown must clear the static FocuserConsumer as well, otherwise a later start
                // in the same process would see the old instance.
                Assert.Null(NightFrontFilterOffsetsServices.FocuserConsumer);
            } else {
                // The half-started manifest has no Teardown to call: what it started is stopped here.
                var (recorder, committer) = (NightFrontFilterOffsetsServices.FocuserConsumer, NightFrontFilterOffsetsServices.Committer);
                NightFrontFilterOffsetsServices.Unregister(recorder, committer);
                recorder.Dispose();
                committer.Dispose();
                // SiteNightConfigPath is private and static, so reflection reads it. The same
                // Func<string> the manifest passed at registration is handed to Unregister, which
                // removes that site-night registration.
                var siteNightConfigPath = typeof(Nightfront).GetField("SiteNightConfigPath", BindingFlags.NonPublic | BindingFlags.Static);
                NightFrontSiteNight.Unregister((Func<string>)siteNightConfigPath.GetValue(null));
            }
        }
    }
}
