namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>Where the build put the planner stand-in (stubs/nightfront-cli), for tests that run the planner.</summary>
    internal static class PlannerStandIn {
        public static string Path {
            get {
                // The tests run from tests/bin/<Configuration>/<framework>/; the stand-in builds to
                // stubs/nightfront-cli/bin/<Configuration>/net8.0/.
                var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar));
                string configuration = here.Parent.Name;
                string root = here.Parent.Parent.Parent.Parent.FullName;
                string name = OperatingSystem.IsWindows() ? "nightfront-cli.exe" : "nightfront-cli";
                return System.IO.Path.Combine(root, "stubs", "nightfront-cli", "bin", configuration, "net8.0", name);
            }
        }
    }
}
