using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Mediator;
using NINA.Plugin.Interfaces;
using NINA.Profile;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Trigger;
using NINA.Sequencer.Interfaces.Mediator;
using NINA.Sequencer.Mediator;
using NINA.Sequencer.Utility.DateTimeProvider;
using NINA.WPF.Base.Interfaces;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using NINA.WPF.Base.Mediator;
using NINA.WPF.Base.ViewModel;
using NINA.WPF.Base.ViewModel.AutoFocus;

namespace RenvaLix.NINA.Nightfront.Example {
    /// <summary>
    /// A short host: composes the plug-in's MEF exports with the stand-in services, prints them by
    /// their Name, and runs the items named on the command line in a sequence, printing the host's log.
    /// </summary>
    public static class Program {
        public static async Task<int> Main(string[] args) {
            Logger.Echo = Console.Out;
            var plugin = typeof(RenvaLix.NINA.Nightfront.Sequencer.NightFrontDatedTimeCondition).Assembly;
            // Types built on WPF cannot load on a machine without it; the catalog takes the rest.
            Type[] types;
            try {
                types = plugin.GetTypes();
            } catch (System.Reflection.ReflectionTypeLoadException exception) {
                types = exception.Types.Where(type => type != null).ToArray();
                Console.WriteLine($"({exception.Types.Length - types.Length} of the plug-in's types need WPF and cannot load here.)");
            }
            using var catalog = new TypeCatalog(types);
            using var container = new CompositionContainer(catalog);
            container.ComposeExportedValue<IProfileService>(new ProfileService());
            container.ComposeExportedValue<IList<IDateTimeProvider>>(new List<IDateTimeProvider>());
            container.ComposeExportedValue<ICameraMediator>(new CameraMediator());
            container.ComposeExportedValue<IImagingMediator>(new ImagingMediator());
            var focuser = new FocuserMediator();
            var filterWheel = new FilterWheelMediator();
            container.ComposeExportedValue<IFocuserMediator>(focuser);
            container.ComposeExportedValue<IFilterWheelMediator>(filterWheel);
            container.ComposeExportedValue<IRotatorMediator>(new RotatorMediator());
            container.ComposeExportedValue<ITelescopeMediator>(new TelescopeMediator());
            container.ComposeExportedValue<IGuiderMediator>(new GuiderMediator());
            container.ComposeExportedValue<IWeatherDataMediator>(new WeatherDataMediator());
            container.ComposeExportedValue<ISafetyMonitorMediator>(new SafetyMonitorMediator());
            container.ComposeExportedValue<IDomeMediator>(new DomeMediator());
            container.ComposeExportedValue<IFramingAssistantVM>(new FramingAssistantVM());
            container.ComposeExportedValue<IApplicationMediator>(new ApplicationMediator());
            container.ComposeExportedValue<ISequenceMediator>(new SequenceMediator());
            container.ComposeExportedValue<IImageSaveMediator>(new ImageSaveMediator());
            container.ComposeExportedValue<IAutoFocusVMFactory>(new AutoFocusVMFactory());

            Console.WriteLine($"Plug-in {plugin.GetName().Name} {plugin.GetName().Version}: exports");
            foreach (var part in catalog.Parts) {
                foreach (var export in part.ExportDefinitions) {
                    export.Metadata.TryGetValue("Name", out var name);
                    Console.WriteLine($"  {export.ContractName}: {name ?? part.ToString()}");
                }
            }

            // The host creates the manifest, which starts the plug-in's services, and calls Teardown
            // when it closes. Here the start stops at the first type that needs WPF.
            try {
                foreach (var manifest in container.GetExportedValues<IPluginManifest>()) {
                    Console.WriteLine($"Started {manifest.Name}.");
                    await manifest.Teardown();
                    Console.WriteLine($"Tore down {manifest.Name}.");
                }
            } catch (Exception exception) {
                var cause = exception;
                while (cause.InnerException != null) {
                    cause = cause.InnerException;
                }
                if (exception is System.ComponentModel.Composition.CompositionException composition && composition.RootCauses.Count > 0) {
                    cause = composition.RootCauses[0];
                    while (cause.InnerException != null) {
                        cause = cause.InnerException;
                    }
                }
                string where = cause.StackTrace?.Split('\n').FirstOrDefault(line => line.Contains("RenvaLix"))?.Trim() ?? "while the host created the manifest";
                Console.WriteLine($"The plug-in's start stopped {where}: {cause.Message}");
            }
            // The filter-offsets recorder and committer start first; they register with the focuser and the wheel.
            Console.WriteLine($"Services registered with the focuser: {focuser.Consumers.Count}, with the filter wheel: {filterWheel.Consumers.Count}.");

            if (args.Length == 0) {
                return 0;
            }
            var sequence = new SequentialContainer { Name = "Example sequence" };
            foreach (var wanted in args) {
                if (Find<ISequenceItem>(container, wanted) is ISequenceItem item) {
                    sequence.Add(item);
                } else if (Find<ISequenceCondition>(container, wanted) is ISequenceCondition condition) {
                    sequence.Add(condition);
                } else if (Find<ISequenceTrigger>(container, wanted) is ISequenceTrigger trigger) {
                    sequence.Add(trigger);
                } else if (Find<ISequenceContainer>(container, wanted) is ISequenceContainer block) {
                    sequence.Add(block);
                } else {
                    Console.Error.WriteLine($"No export is named '{wanted}'.");
                    return 2;
                }
            }
            var progress = new Progress<ApplicationStatus>(status => Console.WriteLine($"  status: {status.Status} {status.Status2}"));
            await sequence.Run(progress, CancellationToken.None);
            Console.WriteLine($"Sequence finished: {sequence.Status}");
            return 0;
        }

        private static T Find<T>(CompositionContainer container, string name) =>
            container.GetExports<T, IDictionary<string, object>>()
                .Where(export => export.Metadata.TryGetValue("Name", out var exported) && string.Equals(exported as string, name, StringComparison.OrdinalIgnoreCase))
                .Select(export => export.Value)
                .FirstOrDefault();
    }
}
