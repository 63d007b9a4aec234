using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The names in the observing plan's own NightFrontConfig that mark a moving target, answered from a memo
    /// the answer path never waits on.
    ///
    /// The config is read in the background and the memo is kept by the configured key, the resolved path and
    /// the file's stamp, so an unchanged file is not parsed again. A different configuration resets it.
    /// </summary>
    internal sealed class NightFrontMovingConfigNames
    {
        // The plan file's stamp is re-read on a timer while names keep being asked for, so an active plan's
        // freshness is observed within seconds.
        internal static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

        // A read that fails hard waits twice as long each time, up to a minute, so an unreadable config never
        // turns into a busy loop.
        internal static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Backoff from FirstRetry: 2, 4, 8, 16, 32 seconds, then capped here at 60; the exponent
        /// stops at 10 so the doubling never overflows.
        /// </summary>
        internal static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(1);

        // How long a refresh waits for an in-flight check before settling for the answer it already holds.
        internal static readonly TimeSpan InFlightWait = TimeSpan.FromSeconds(30);

        // The reader the live plan answers from; once disabled for tests it resolves no path, setting or folder.
        private static readonly NightFrontMovingConfigNames Shared = new NightFrontMovingConfigNames(
            () => !sharedDisabled
                ? NightFrontMetadataPaths.ResolveConfigPath(Properties.Settings.Default.NightFrontConfigPath, NightFrontFolders.DataFolder)
                : null,
            path => NightFrontConfigTargetReader.TryRead(path, null),
            configSetting: () => !sharedDisabled ? Properties.Settings.Default.NightFrontConfigPath : null,
            dataFolder: () => !sharedDisabled ? NightFrontFolders.DataFolder : null);

#pragma warning disable SA1201 // The flow hook is the seam the tests disable the shared reader through.
        /// <summary>The shared reader the live plan answers from, or a scoped one a flow's tests install.</summary>
        internal static NightFrontMovingConfigNames Current => FlowOverride.Value ?? Shared;

        /// <summary>
        /// Answers every <see cref="Current"/> caller on this flow from <paramref name="names"/> until the
        /// returned scope is disposed. The override rides the async flow, so a test awaiting an answer keeps its
        /// own reader through it.
        /// </summary>
        internal static IDisposable UseForThisFlow(NightFrontMovingConfigNames names)
        {
            // The previous override is captured so nested scopes unwind in order; disposing out of
            // order restores whatever the disposed scope saw.
            var previous = FlowOverride.Value;
            FlowOverride.Value = names;
            return new Restore(() => FlowOverride.Value = previous);
        }

        /// <summary>
        /// Stops the shared reader from resolving the user's real NightFrontConfig, setting and data folder.
        /// A test harness calls this up front; the real host never calls it. Irreversible.
        /// </summary>
        internal static void DisableSharedForTests()
        {
            // Volatile, so the shared reader's delegates on background threads see the switch
            // without taking the gate.
            sharedDisabled = true;
        }
#pragma warning restore SA1201

        private readonly object gate = new object();
        private readonly Func<string> configPath;
        private readonly Func<string, IReadOnlyList<NightFrontConfigTarget>> read;
        private readonly Func<string, DateTime?> lastWriteUtc;
        private readonly Func<DateTime> utcNow;
        private readonly Action<Action> runInBackground;
        private readonly Func<string> configSetting;
        private readonly Func<string> dataFolder;
        private readonly TimeSpan refreshWait;
        private IReadOnlyDictionary<string, string> goodNames;
        private string goodPath;
        private DateTime? goodWriteUtc;
        private string goodKey;
        private int failures;
        private bool checking;
        private bool coldAskLogged;
        /// <summary>
        /// MinValue makes the first ask always due for a check.
        /// </summary>
        private DateTime nextCheckUtc = DateTime.MinValue;
        private int reads;

        internal NightFrontMovingConfigNames(
            Func<string> configPath,
            Func<string, IReadOnlyList<NightFrontConfigTarget>> read,
            Func<string, DateTime?> lastWriteUtc = null,
            Func<DateTime> utcNow = null,
            Action<Action> runInBackground = null,
            Func<string> configSetting = null,
            Func<string> dataFolder = null,
            TimeSpan? refreshWait = null)
        {
            this.configPath = configPath;
            this.read = read;
            // A missing file yields a null stamp, which Check treats as "no config" rather than as
            // a failed read.
            this.lastWriteUtc = lastWriteUtc ?? (path => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : (DateTime?)null);
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            this.runInBackground = runInBackground ?? (work => System.Threading.Tasks.Task.Run(work));

            // Left unset, the configured setting and data folder both answer null; the shared reader passes its own.
            this.configSetting = configSetting ?? (() => null);
            this.dataFolder = dataFolder ?? (() => null);
            this.refreshWait = refreshWait ?? InFlightWait;
        }

        /// <summary>How many real config reads this reader has made -- the cache's own evidence in tests.</summary>
        internal int Reads
        {
            get
            {
                lock (gate)
                {
                    return reads;
                }
            }
        }

        /// <summary>Whether a freshness check is running right now, holding the latest names until it settles.</summary>
        internal bool InFlight
        {
            get
            {
                lock (gate)
                {
                    return checking;
                }
            }
        }

        /// <summary>
        /// What the configured targets say <paramref name="targetName"/> of <paramref name="containerName"/> is:
        /// "comet" or "asteroid" for a moving target, null for a fixed one or an unknown name. An unreadable
        /// config means null, never a guess or a crash.
        ///
        /// <paramref name="cacheOnly"/> answers from the memo without ever starting a background read; a caller
        /// asking before the first read lands gets null.
        /// </summary>
        internal string KindOf(string targetName, string containerName, bool cacheOnly = false)
        {
            // Names may start a background check but never waits for it, so the answer comes from
            // whatever the memo held at that moment.
            var names = Names(cacheOnly);
            if (names.Count == 0)
            {
                return null;
            }

            // The target name wins over the container name; blank names normalize to empty and are
            // skipped.
            foreach (var candidate in new[] { targetName, containerName })
            {
                var key = NightFrontTargetNames.Normalize(candidate);
                if (key.Length > 0 && names.TryGetValue(key, out var kind))
                {
                    return kind;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs a check on the caller's thread when one is due, or waits (bounded) for the check already in
        /// flight to settle. The memo keeps answering until the re-read lands.
        /// </summary>
        internal void Refresh()
        {
            lock (gate)
            {
                if (checking)
                {
                    // Wait for the running check to finish instead (bounded), so a caller that needs the edit read
                    // before it acts acts on it rather than racing the check still parsing.
                    var waitUntil = DateTime.UtcNow + refreshWait;
                    while (checking)
                    {
                        var remaining = waitUntil - DateTime.UtcNow;
                        if (remaining <= TimeSpan.Zero)
                        {
                            // On timeout the caller proceeds with the memo as it stands; the check
                            // keeps running.
                            return;
                        }

                        // Released by the PulseAll that RunCheck's finally issues when a check
                        // closes.
                        Monitor.Wait(gate, remaining);
                    }

                    return;
                }

                // A due time pushed forward by a failure also throttles explicit refreshes.
                if (utcNow() < nextCheckUtc)
                {
                    return;
                }

                // Claimed under the gate so only one check runs at a time; RunCheck's finally
                // clears it.
                checking = true;
            }

            RunCheck();
        }

        private IReadOnlyDictionary<string, string> Names(bool cacheOnly)
        {
            var startCheck = false;
            var logCold = false;
            lock (gate)
            {
                // None is one shared empty map, so callers get an empty result rather than null
                // before the first read.
                var names = goodNames ?? None;
                if (cacheOnly)
                {
                    // Never start a check on this path.
                    return names;
                }

                if (!checking && utcNow() >= nextCheckUtc)
                {
                    checking = true;
                    startCheck = true;
                }

                // A query asked before the first read lands is logged once, so an unmarked first row has a visible reason.
                if (goodNames == null && !coldAskLogged)
                {
                    coldAskLogged = true;
                    logCold = true;
                }
            }

            if (logCold)
            {
                Logger.Info("NightFront: the config's comet names are not loaded yet, so a reloaded plan container is not recognized as a comet or asteroid until the background read lands.");
            }

            if (startCheck)
            {
                try
                {
                    // The check runs unlocked; any exception it throws is caught inside RunCheck,
                    // so only a failure to schedule it reaches the catch below.
                    runInBackground(RunCheck);
                }
                catch (Exception ex)
                {
                    // Close the check again rather than leave it looking running forever, and record the retry
                    // like any other failed read.
                    Logger.Warning("NightFront: could not start the config's comet-name refresh (" + ex.Message + ").");
                    lock (gate)
                    {
                        checking = false;
                        Monitor.PulseAll(gate);
                    }

                    // Counts as a failed read, so the next attempt backs off instead of retrying
                    // on every ask.
                    Fail(null);
                }
            }

            lock (gate)
            {
                // Re-read after the possible check start: a synchronous runInBackground may
                // already have landed new names.
                return goodNames ?? None;
            }
        }

        private void RunCheck()
        {
            try
            {
                Check();
            }
            catch (Exception ex)
            {
                Logger.Warning("NightFront: the config's comet-name refresh failed (" + ex.Message + ").");
                Fail(null);
            }
            finally
            {
                lock (gate)
                {
                    // Runs on every exit, including the early returns in Check, so a check can
                    // never be left marked as running.
                    checking = false;
                    Monitor.PulseAll(gate);
                }
            }
        }

        private string KeyOf(string setting)
        {
            // Without a configured setting the key follows the data folder, so moving the data
            // folder also counts as a different configuration.
            return string.IsNullOrWhiteSpace(setting)
                ? "data:" + dataFolder()
                : "config:" + setting;
        }

        private void Check()
        {
            string setting;
            string key;
            try
            {
                setting = configSetting();
                key = KeyOf(setting);
            }
            catch (Exception)
            {
                Fail(null);
                return;
            }

            string path;
            DateTime? writeUtc;
            lock (gate)
            {
                // A different configuration (settings pointed the page elsewhere) starts from nothing.
                if (goodKey != null && !string.Equals(goodKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    goodNames = null;
                    goodPath = null;
                    goodWriteUtc = null;
                    goodKey = null;
                }
            }

            try
            {
                path = configPath();
                writeUtc = string.IsNullOrWhiteSpace(path) ? null : lastWriteUtc(path);
            }
            catch (Exception)
            {
                Fail(null);
                return;
            }

            // When the resolved path is not the configured one and the memo holds another path's names, keep
            // those and retry later.
            if (!string.IsNullOrWhiteSpace(setting) && path != null
                && !string.Equals(path, setting, StringComparison.Ordinal))
            {
                bool keepStale;
                lock (gate)
                {
                    keepStale = goodNames != null && goodPath != null && goodPath != path;
                }

                if (keepStale)
                {
                    Fail(null);
                    return;
                }
            }

            if (writeUtc == null)
            {
                // No config file: a memo from an earlier file is kept for now, otherwise there are no names.
                bool hadCache;
                lock (gate)
                {
                    hadCache = goodPath != null;
                }

                if (hadCache)
                {
                    // A blank path passes null so the memo survives; a named but missing path
                    // clears a memo held for some other path.
                    Fail(string.IsNullOrWhiteSpace(path) ? null : path);
                    return;
                }

                lock (gate)
                {
                    // No file and no memo: an empty name set is committed as a success, so the
                    // next check waits the normal interval.
                    Succeed(key, path, null, None);
                }

                return;
            }

            lock (gate)
            {
                // The same path at the same stamp is what the answer already holds.
                if (goodNames != null && goodPath == path && goodWriteUtc == writeUtc)
                {
                    // Recommitting the same names clears the failure count and pushes the next
                    // check out by CheckInterval without parsing.
                    Succeed(key, path, writeUtc, goodNames);
                    return;
                }

                // Counted before the parse, so an attempt that fails still shows in Reads.
                reads++;
            }

            IReadOnlyDictionary<string, string> names;
            try
            {
                // null = unreadable; an empty list means a config with no moving targets.
                var targets = read(path);
                names = targets == null
                    ? null
                    : targets
                        .Where(t => t.IsMoving && !string.IsNullOrEmpty(t.NormalizedName))
                        .GroupBy(t => t.NormalizedName)
                        .ToDictionary(g => g.Key, g => KindFor(g.First().MotionKind));
            }
            catch (Exception)
            {
                names = null;
            }

            if (names == null)
            {
                Fail(path);
                return;
            }

            // Pair the names with the stamp read BEFORE this parse, not a fresh one: a write that lands while
            // this config is being read leaves the committed stamp older than the bytes just built from, so
            // the next answer re-reads the settled file rather than reusing a mix of the two.
            lock (gate)
            {
                Succeed(key, path, writeUtc, names);
            }
        }

        // Caller holds gate.
        private void Succeed(string key, string path, DateTime? writeUtc, IReadOnlyDictionary<string, string> names)
        {
            goodNames = names;
            goodKey = key;
            goodPath = path;
            goodWriteUtc = writeUtc;
            failures = 0;
            nextCheckUtc = utcNow() + CheckInterval;
        }

        private void Fail(string path)
        {
            lock (gate)
            {
                failures++;
                // Example: the third failure in a row gives 2 × 2² = 8 seconds; the sixth would
                // give 64 and is capped at 60.
                var delay = FirstRetry.TotalSeconds * Math.Pow(2, Math.Min(failures - 1, 10));
                nextCheckUtc = utcNow() + TimeSpan.FromSeconds(Math.Min(delay, MaxRetry.TotalSeconds));

                // A failed read of a path other than the memo's own clears the memo.
                if (path != null && goodPath != path)
                {
                    goodNames = null;
                    goodPath = null;
                    goodWriteUtc = null;
                }
            }
        }

        private static string KindFor(string motionKind)
        {
            return motionKind switch
            {
                "comet" => "comet",
                "asteroid" => "asteroid",
                _ => "comet or asteroid",
            };
        }

        private static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();
        private static readonly System.Threading.AsyncLocal<NightFrontMovingConfigNames> FlowOverride = new System.Threading.AsyncLocal<NightFrontMovingConfigNames>();
        private static volatile bool sharedDisabled;

        private sealed class Restore : IDisposable
        {
            private readonly Action undo;

            internal Restore(Action undo)
            {
                this.undo = undo;
            }

            public void Dispose()
            {
                this.undo();
            }
        }
    }
}
