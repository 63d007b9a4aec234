// Stand-in for the host program's plug-in contract (NINA.Plugin): the manifest the host finds by MEF.
using NINA.Plugin.Interfaces;

namespace NINA.Plugin.Interfaces {
    public partial interface IPluginManifest {
        string Name { get; }
        Task Initialize();
        Task Teardown();
    }
}

namespace NINA.Plugin {
    /// <summary>Base of a plug-in's manifest.</summary>
    public abstract partial class PluginBase : IPluginManifest {
        public virtual string Name => GetType().Name;
        public virtual Task Initialize() => Task.CompletedTask;
        public virtual Task Teardown() => Task.CompletedTask;
    }
}
