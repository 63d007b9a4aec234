using System;
using System.Diagnostics;
using System.IO;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The plugin's own user guide, shipped in the packaged folder beside the
    /// plugin DLLs — the walkthrough the
    /// GitHub Pages site presented is not reachable from every install, and a user
    /// looking at the sequencer's (disabled) Show buttons should find an answer
    /// that is actually there. A plain FILE path rather than a pack-URI resource:
    /// a PDF viewer wants a real file, and this sidesteps pack-URI/appdomain
    /// resolution concerns entirely — the viewer is an OS concern, not ours.
    /// </summary>
    public static class NightFrontPluginGuide {
        public const string FileName = "NightFront-Plugin-Guide.pdf";

        /// <summary>
        /// The guide's full path — resolved from the plugin assembly's own folder,
        /// which is the packaged folder — or null when the assembly location is
        /// unusable.
        /// </summary>
        public static string ResolvePath(string assemblyLocation) {
            // Null or blank locations return null, and Open then reports the guide as not found.
            if (string.IsNullOrWhiteSpace(assemblyLocation)) {
                return null;
            }
            var folder = Path.GetDirectoryName(assemblyLocation);
            // GetDirectoryName returns null for a root path, so that case also yields null rather
            // than a bare file name.
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FileName);
        }

        /// <summary>
        /// Tries to open the guide in the OS's PDF viewer. Returns null on success,
        /// or an honest message the caller shows as its own status line —
        /// no PDF viewer installed is a real possibility and must not look like
        /// nothing happened. Never throws; <paramref name="launch"/> is a seam for
        /// the test project (the viewer is an OS concern, unit-tested around).
        /// </summary>
        public static string Open(string path, Action<string> launch = null) {
            // Checking existence first makes a missing file produce its own message, not a viewer
            // error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                return "The plugin guide was not found. It should be at " + (path ?? "(unknown plugin folder)");
            }
            try {
                (launch ?? ShellOpen)(path);
                return null;
            } catch (Exception e) {
                return "No PDF viewer could be opened (" + e.Message + "). " +
                       "The plugin guide is at " + path;
            }
        }

        private static void ShellOpen(string path) {
            // UseShellExecute: the OS picks whatever handles .pdf. The plugin's own
            // process never waits on the viewer.
            var info = new ProcessStartInfo { FileName = path, UseShellExecute = true };
            // Process.Start can return null when the shell reuses an existing viewer; the handle
            // is disposed straight away because it is never waited on.
            Process.Start(info)?.Dispose();
        }
    }
}
