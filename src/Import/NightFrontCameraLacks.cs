/*
 * Works out which camera features, offset and readout, the NightFront config lists as missing in
 * its cameraLacks array. Current first honours an override set for the current async flow with
 * UseForThisFlow. Otherwise, unless shared reads are disabled, it resolves the config path from
 * settings and calls Read. Read caches the last parse by path, last-write time and length. A
 * missing or unreadable file falls back to the last good result for that same path, or else to
 * None.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NINA.Core.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvaLix.NINA.Nightfront.Properties;
using RenvaLix.NINA.Nightfront.Sequencer;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// A true flag means the camera lacks that feature; None has both flags false, meaning the camera
/// has both.
/// </summary>
public readonly record struct NightFrontCameraLack(bool Offset, bool Readout)
{
    public static NightFrontCameraLack None => default;
}

public static class NightFrontCameraLacks
{
    public const string OffsetSpelling = "offset";

    public const string ReadoutSpelling = "readout";

    /// <summary>
    /// An AsyncLocal override is seen only by the flow that set it and that flow's continuations,
    /// not by concurrent callers.
    /// </summary>
    private static readonly AsyncLocal<Func<NightFrontCameraLack>?> flowOverride = new();

    /// <summary>
    /// Guards the five cache fields as one unit, so a reader never pairs one path with another
    /// file's result.
    /// </summary>
    private static readonly object gate = new();

    private static volatile bool sharedDisabled;

    private static string? cachedPath;

    private static DateTime cachedWriteUtc;

    private static long cachedLength;

    private static NightFrontCameraLack cachedLacks;

    private static bool cachedValid;

    /// <summary>For the contract tests only: strands the shared read so it can prove the fallback.</summary>
    internal static void DisableSharedForTests() => sharedDisabled = true;

    internal static IDisposable UseForThisFlow(NightFrontCameraLack lacks)
        => UseForThisFlow(() => lacks);

    /// <summary>
    /// The previous override is captured, so nested uses unwind correctly when disposed in reverse
    /// order.
    /// </summary>
    internal static IDisposable UseForThisFlow(Func<NightFrontCameraLack> lacks)
    {
        var previous = flowOverride.Value;
        flowOverride.Value = lacks;
        return new Restore(() => flowOverride.Value = previous);
    }

    public static NightFrontCameraLack Current()
    {
        var bound = flowOverride.Value;
        if (bound != null)
        {
            // The delegate is evaluated on every call, so the answer can change within one flow.
            return bound();
        }

        if (sharedDisabled)
        {
            return NightFrontCameraLack.None;
        }

        try
        {
            return Read(NightFrontMetadataPaths.ResolveConfigPath(Settings.Default.NightFrontConfigPath, NightFrontFolders.DataFolder));
        }
        catch (Exception ex)
        {
            Logger.Debug("NightFront: could not resolve the config's cameraLacks (" + ex.Message + "); treating the camera as having both.");
            return NightFrontCameraLack.None;
        }
    }

    /// <summary>A cameraLacks value that is not an array reads as nothing rather than as an assumption.</summary>
    public static NightFrontCameraLack FromConfig(JObject? root)
    {
        var offset = false;
        var readout = false;
        // Matching is exact and case-sensitive; non-string entries and unknown spellings are
        // skipped, and duplicates change nothing.
        if (root?["cameraLacks"] is JArray values)
        {
            foreach (var token in values)
            {
                if (token.Type != JTokenType.String)
                {
                    continue;
                }

                switch (token.Value<string>())
                {
                    case OffsetSpelling:
                        offset = true;
                        break;
                    case ReadoutSpelling:
                        readout = true;
                        break;
                }
            }
        }

        return new NightFrontCameraLack(offset, readout);
    }

    public static NightFrontCameraLack Read(string? configPath)
    {
        if (string.IsNullOrWhiteSpace(configPath))
        {
            return NightFrontCameraLack.None;
        }

        try
        {
            var info = new FileInfo(configPath);
            if (!info.Exists)
            {
                // A file that has vanished keeps serving the result last parsed from it.
                return LastGood(configPath);
            }

            var when = info.LastWriteTimeUtc;
            var size = info.Length;
            lock (gate)
            {
                if (cachedValid && cachedPath == configPath && cachedWriteUtc == when && cachedLength == size)
                {
                    return cachedLacks;
                }
            }

            // The file is read outside the lock, so slow IO does not block other callers; two
            // concurrent misses may both parse, and the last store wins.
            var text = File.ReadAllText(configPath);
            JObject? root;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                // A root that is not an object throws here and ends in the LastGood fallback.
                root = JObject.Load(reader);
            }

            var lacks = FromConfig(root);
            lock (gate)
            {
                cachedPath = configPath;
                cachedWriteUtc = when;
                cachedLength = size;
                cachedLacks = lacks;
                cachedValid = true;
            }

            return lacks;
        }
        catch (Exception ex)
        {
            Logger.Debug("NightFront: could not read cameraLacks from '" + configPath + "': " + ex.Message);
            return LastGood(configPath);
        }
    }

    private static NightFrontCameraLack LastGood(string configPath)
    {
        lock (gate)
        {
            // A cached result from a different path is never returned for this one.
            return cachedValid && cachedPath == configPath ? cachedLacks : NightFrontCameraLack.None;
        }
    }

    /// <summary>
    /// Dispose runs the captured undo action, which puts back the override that was active before.
    /// </summary>
    private sealed class Restore : IDisposable
    {
        private readonly Action undo;

        internal Restore(Action undo) => this.undo = undo;

        public void Dispose() => undo();
    }
}
