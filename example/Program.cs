using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using NINA.Astrometry;
using NINA.Astrometry.Interfaces;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Core.Utility.WindowService;
using NINA.Equipment.Equipment;
using NINA.Equipment.Equipment.MyDome;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Mediator;
using NINA.PlateSolving;
using NINA.PlateSolving.Interfaces;
using NINA.Plugin.Interfaces;
using NINA.Profile;
using NINA.Profile.Interfaces;
using NINA.Sequencer;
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
            container.ComposeExportedValue<IImageHistoryVM>(new ImageHistoryVM());
            container.ComposeExportedValue<IDomeFollower>(new DomeFollower());
            container.ComposeExportedValue<IPlateSolverFactory>(new PlateSolverFactory());
            container.ComposeExportedValue<IWindowServiceFactory>(new WindowServiceFactory());
            container.ComposeExportedValue<INighttimeCalculator>(new NighttimeCalculator());
            container.ComposeExportedValue<IPlanetariumFactory>(new PlanetariumFactory());
            // The autofocus moves the focuser composed above, so its runs reach the services registered with it.
            container.ComposeExportedValue<IAutoFocusVMFactory>(new AutoFocusVMFactory { AutoFocus = new AutoFocusVM { Focuser = focuser } });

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
                Console.WriteLine($"The plug-in's start stopped {Where(exception, "while the host created the manifest")}");
            }
            // The filter-offsets recorder and committer start first; they register with the focuser and the wheel.
            Console.WriteLine($"Services registered with the focuser: {focuser.Consumers.Count}, with the filter wheel: {filterWheel.Consumers.Count}.");

            if (args.Length == 0) {
                return 0;
            }
            var sequence = new SequentialContainer { Name = "Example sequence" };
            foreach (var wanted in args) {
                try {
                    if (Find<ISequenceItem>(container, wanted, export => export.Clone()) is ISequenceItem item) {
                        sequence.Add(item);
                    } else if (Find<ISequenceCondition>(container, wanted, export => export.Clone()) is ISequenceCondition condition) {
                        sequence.Add(condition);
                    } else if (Find<ISequenceTrigger>(container, wanted, export => export.Clone()) is ISequenceTrigger trigger) {
                        sequence.Add(trigger);
                    } else if (Find<ISequenceContainer>(container, wanted, export => export.Clone()) is ISequenceContainer block) {
                        sequence.Add(block);
                    } else {
                        Console.Error.WriteLine($"No export is named '{wanted}'.");
                        return 2;
                    }
                } catch (Exception exception) {
                    Console.WriteLine($"Creating '{wanted}' stopped {Where(exception, "while the host created it")}");
                    return 1;
                }
                Console.WriteLine($"Created '{wanted}'.");
            }
            // An item that fails is logged by its message only; where the run first touched WPF is noted here.
            string touchedWpf = null;
            AppDomain.CurrentDomain.FirstChanceException += (sender, chance) => {
                if (touchedWpf == null && chance.Exception is FileNotFoundException missing && WpfAssemblies.Any(wpf => missing.FileName?.StartsWith(wpf + ",") == true)) {
                    string where = Environment.StackTrace.Split('\n').FirstOrDefault(line => line.Contains("RenvaLix") && !line.Contains(".Example."))?.Trim();
                    touchedWpf = $"{where}: {missing.Message.Trim()}";
                }
            };
            var progress = new Progress<ApplicationStatus>(status => Console.WriteLine($"  status: {status.Status} {status.Status2}"));
            try {
                await sequence.Run(progress, CancellationToken.None);
            } catch (Exception exception) {
                Console.WriteLine($"The sequence stopped {Where(exception, "in the stand-in sequencer")}");
            }
            if (touchedWpf != null) {
                Console.WriteLine($"The run touched WPF {touchedWpf}");
            }
            Console.WriteLine($"Sequence finished: {sequence.Status}");
            return 0;
        }

        /// <summary>
        /// Hands out a clone of the export named so, as the host's toolbox does when an item is dragged
        /// into a sequence, not MEF's one shared instance.
        /// </summary>
        private static T Find<T>(CompositionContainer container, string name, Func<T, object> clone) where T : class, ISequenceEntity {
            var export = container.GetExports<T, IDictionary<string, object>>()
                .FirstOrDefault(candidate => candidate.Metadata.TryGetValue("Name", out var exported) && string.Equals(exported as string, name, StringComparison.OrdinalIgnoreCase));
            if (export == null) {
                return null;
            }
            var entity = (T)clone(export.Value);
            // An entity that names itself keeps its name; the others take the toolbox's.
            if (string.IsNullOrEmpty(entity.Name)) {
                entity.Name = (string)export.Metadata["Name"];
            }
            return entity;
        }

        private static readonly string[] WpfAssemblies = { "WindowsBase", "PresentationCore", "PresentationFramework", "System.Xaml" };

        /// <summary>Where an exception stopped the plug-in: its first frame in the plug-in's code, and why.</summary>
        private static string Where(Exception exception, string otherwise) {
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
            string where = cause.StackTrace?.Split('\n').FirstOrDefault(line => line.Contains("RenvaLix") && !line.Contains(".Example."))?.Trim() ?? otherwise;
            return $"{where}: {cause.Message}";
        }
    }
}
