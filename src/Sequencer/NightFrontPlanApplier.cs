using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.Telescope;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Hand an imported plan to the planned window: populate the container,
    /// persist the on-disk plan file (so a later replan can archive it), and
    /// write this plan's metadata plus its sidecar.
    /// </summary>
    public static class NightFrontPlanApplier
    {
        /// <summary>
        /// The recorder owning the side files for whatever plan the container
        /// currently runs. Two plans live in one container lifetime — a replan
        /// can swap tonight's plan in, or the imported plan can go aside when
        /// the CLI keeps yesterday's plan — and each plan's sidecar must follow
        /// it. Instance telemetry stays in the file that is open; its history is
        /// the archive and the morning review. Finished on dispose
        /// (NightFrontCoordinator.CommitGracefulShutdown); static exactly like
        /// <see cref="NightFrontPlanHolder.Container"/>, which this swaps.
        /// </summary>
        internal static NightFrontCollectedRecorder CurrentCollectedRecorder { get; set; }

        /// <summary>
        /// Test seam that simulates a fault inside the Apply pipeline at the
        /// <see cref="NightFrontMetadataRecorder"/> construction
        /// so a regression test can verify the rotator-listener detach + the
        /// <c>IsActive</c> safety brake end-to-end. AsyncLocal-stored: each
        /// test's ExecutionContext is independent, so when tests run in
        /// parallel one test's fault set cannot leak into another test's
        /// <c>Apply</c> call. Production
        /// code never sets it; the in-pipeline invoke is guarded by
        /// <c>!= null</c> so production reads stay a single un-contended
        /// AsyncLocal lookup.
        /// It is <c>internal</c> (plugin-only): third-party
        /// dependents (a future NINA plugin that builds on the
        /// NightFront primitives) lose the test-fault knob; the test
        /// suite already runs under <c>[assembly: InternalsVisibleTo]</c>
        /// so test reach is unaffected.
        /// </summary>
        internal static Action AfterPopulateFault
        {
            // Each async flow sees only the value set within its own execution context; a value
            // set in one test never reaches another test's call.
            get => afterPopulateFault.Value;
            set => afterPopulateFault.Value = value;
        }

        private static readonly System.Threading.AsyncLocal<Action> afterPopulateFault =
            new System.Threading.AsyncLocal<Action>();

        /// <summary>
        /// Import runs before anything touches the container, so a plan that fails to import throws
        /// here and leaves the running plan, its recorders and its side files as they were.
        /// </summary>
        public static IList<ISequenceItem> Apply(
            NightFrontContainer container,
            NightFrontJsonImporter importer,
            string planJson,
            string sourcePlanFileName,
            string folder,
            IRotatorMediator rotatorMediator,
            IProfileService profileService,
            ICameraMediator cameraMediator,
            Action<IList<ISequenceItem>> afterPopulate = null)
        {
            return ApplyImported(
                container, importer, importer.Import(planJson), sourcePlanFileName,
                folder, rotatorMediator, profileService, cameraMediator, afterPopulate);
        }

        /// <summary>
        /// The imported-items half of <see cref="Apply"/>: populate, persist the
        /// adopted plan's side files, and point the collected recorder at this
        /// plan's sidecar. Reusable for any plan that is not the pre-dawn one —
        /// a same-session replan, the manual Rebuild, and the daytime
        /// forecast-window build. Callers without afternoon plan targets leave
        /// <paramref name="afterPopulate"/> null.
        /// </summary>
        public static IList<ISequenceItem> ApplyImported(
            NightFrontContainer container,
            NightFrontJsonImporter importer,
            IList<ISequenceItem> imported,
            string sourcePlanFileName,
            string folder,
            IRotatorMediator rotatorMediator,
            IProfileService profileService,
            ICameraMediator cameraMediator,
            Action<IList<ISequenceItem>> afterPopulate = null)
        {
            // Populate comes first: the hook, the drift coordinator and both recorders all work on
            // the items now in the container.
            container.PopulateItems(imported, sourcePlanFileName);

            // A hook failure must not abandon the plan mid-apply: the recorders
            // below have to attach to what was actually populated, and a plan
            // whose items are in the container but whose recorders never ran is
            // worse than one short a verdict, which Sweep skips to unassessed.
            if (afterPopulate != null)
            {
                try
                {
                    // The hook receives the same list that was just populated, so anything it
                    // carries across lands on the live items.
                    afterPopulate(imported);
                }
                catch (Exception e)
                {
                    Logger.Error(
                        "NightFront: could not carry tonight's comet and asteroid verdicts across the plan swap: "
                        + e.Message);
                }
            }

            // Test-only fault seam. Production fires zero handlers (AfterPopulateFault is null).
            AfterPopulateFault?.Invoke();

            // Built for its effect alone: the instance is not kept here, so whatever holds it on
            // to the container and the items comes from the constructor.
            new NightFrontCenterAfterDriftCoordinator(container, imported);

            // The metadata recorder and the collected sidecar share this
            // folder's live metadata path.
            var livePath = NightFrontMetadataPaths.GetLiveMetadataPath(folder);

            // Kept for its constructor's effect alone; the recorder is not stored anywhere in this
            // class.
            new NightFrontMetadataRecorder(
                imported,
                rotatorMediator,
                cameraMediator,
                profileService,
                sourcePlanFileName,
                livePath);

            // The collected sidecar follows the container: the predecessor
            // plan's recorder is flushed and disposed on the way out.
            CurrentCollectedRecorder?.Flush();
            // Flush comes before Dispose so the predecessor plan's pending data reaches its
            // sidecar before the recorder closes.
            CurrentCollectedRecorder?.Dispose();
            // Swapped only after populate and the metadata recorder have run, so a throw earlier
            // in this method leaves the previous recorder in place.
            CurrentCollectedRecorder = new NightFrontCollectedRecorder(
                imported,
                livePath,
                DateTime.Now,
                importer.TargetIds);

            // The same list that was passed in, now populated, returned so callers can count or
            // describe it.
            return imported;
        }

        /// <summary>
        /// Move the CLI's temp plan file onto the on-disk plan file, archiving
        /// whatever it displaces first. Returns false when the move itself
        /// fails. The container runs the imported plan even when this returns
        /// false; what fails is the on-disk copy, which is what a later replan
        /// loads and archives.
        /// <paramref name="now"/> names the archive entry (injected):
        /// back-to-back replans within the same second share one name and
        /// overwrite, which is fine — they are the same plan repeated.
        /// </summary>
        public static bool InstallPlanFile(
            string folder,
            string cliOutputPath,
            string finalOutputPath,
            DateTime now)
        {
            // Archiving runs before the move because the move overwrites the file being archived;
            // once the move succeeds, the displaced plan survives only in replan-history.
            ArchivePreviousPlanFileIfPresent(folder, finalOutputPath, now);

            var moved = true;

            try
            {
                // With overwrite on, an existing plan file does not make the move fail; the
                // archive step above is what keeps that plan.
                File.Move(cliOutputPath, finalOutputPath, overwrite: true);
            }
            catch (Exception e)
            {
                moved = false;

                NightFrontNotify.Warning(
                    "NightFront: planned successfully but could not update the on-disk plan file: "
                    + e.Message);

                // The temp plan is deliberately left in place.
                Logger.Error(
                    $"NightFront: the new plan is live in the container but the on-disk file "
                    + $"'{Path.GetFileName(finalOutputPath)}' could NOT be updated ({e.Message}). "
                    + "The temp plan has been left in place deliberately; a later replan tonight would "
                    + "archive and overwrite the stale on-disk copy.");
            }

            // Runs whether or not the move succeeded, so the marker and the result envelope are
            // tidied even when the temp plan stays in place.
            MovePlanAuthorshipMarker(cliOutputPath, finalOutputPath);
            DeleteCliResultFile(cliOutputPath);

            return moved;
        }

        private static void MovePlanAuthorshipMarker(string cliOutputPath, string finalOutputPath)
        {
            try
            {
                var cliMarker = NightFrontMetadataPaths.GetPlanAuthorshipPath(cliOutputPath);
                var finalMarker = NightFrontMetadataPaths.GetPlanAuthorshipPath(finalOutputPath);

                if (File.Exists(cliMarker))
                {
                    // The marker follows the plan to its final name so it stays paired with the
                    // file it describes.
                    File.Move(cliMarker, finalMarker, overwrite: true);
                }
                else
                {
                    // No marker travelling with this plan: drop any stale one
                    // left at the destination.
                    TryDelete(finalMarker);
                }
            }
            catch (Exception e)
            {
                Logger.Warning(
                    "NightFront: could not carry the plan authorship marker across the install ("
                    + e.Message + "). Replan may now treat tonight's plan as GA-authored, or keep "
                    + "declining against a stale marker.");
            }
        }

        /// <summary>
        /// The decline path's half of a good install: the verdict travelled to
        /// yesterday's plan file, so the temp artifacts are discarded rather
        /// than installed — a stray temp would survive the window for any
        /// recovery path to find. Deleting the temp is also what makes a replan
        /// that reloads it fail safe.
        /// </summary>
        public static void DiscardCliArtifacts(string cliOutputPath)
        {
            // A blank path would have the helpers below build side-file paths from nothing, so
            // there is nothing to delete.
            if (string.IsNullOrWhiteSpace(cliOutputPath)) return;

            DeleteCliResultFile(cliOutputPath);
            TryDelete(NightFrontMetadataPaths.GetPlanAuthorshipPath(cliOutputPath));
            // The plan itself goes last, after the side files derived from its path.
            TryDelete(cliOutputPath);
        }

        /// <summary>
        /// Nobody needs the result envelope once its plan is installed, and
        /// leaving it in the data folder invites the next replan to mistake a
        /// stale verdict for the just-written one.
        /// </summary>
        private static void DeleteCliResultFile(string cliOutputPath)
        {
            TryDelete(NightFrontMetadataPaths.GetCliResultPath(cliOutputPath));
        }

        private static void TryDelete(string path)
        {
            try
            {
                // A missing file is not an error; any other failure is logged and swallowed so
                // cleanup never stops an install.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.Warning($"NightFront: could not delete '{Path.GetFileName(path)}' ({e.Message}).");
            }
        }

        /// <summary>
        /// Copy the plan file that is about to be overwritten into
        /// replan-history, so a same-session replan never loses the plan it
        /// replaces — including the manual Rebuild, which has no other archive
        /// step. Pre-dawn builds find nothing to archive and are unchanged.
        /// </summary>
        public static void ArchivePreviousPlanFileIfPresent(
            string folder,
            string finalOutputPath,
            DateTime now)
        {
            // Nothing to archive on a first build; neither the history folder nor any entry is
            // created.
            if (!File.Exists(finalOutputPath))
            {
                return;
            }

            try
            {
                var archivePath = NightFrontMetadataPaths.GetReplanHistoryPath(
                    folder,
                    Path.GetFileName(finalOutputPath),
                    now);
                // The history folder is created on first use; this does nothing when it already
                // exists.
                Directory.CreateDirectory(NightFrontMetadataPaths.GetReplanHistoryFolder(folder));
                File.Copy(finalOutputPath, archivePath, overwrite: true);
            }
            catch (Exception e)
            {
                // A failed archive does not stop the install: the caller still moves the new plan
                // over the old one.
                NightFrontNotify.Warning(
                    "NightFront: could not archive the previous plan file: " + e.Message);
                Logger.Warning(
                    "NightFront: could not archive the previous plan file before overwriting it ("
                    + e.Message
                    + "); replan-history will have no copy of it.");
            }
        }

        /// <summary>
        /// Counts every root item except mount and camera bookkeeping; null counts as zero.
        /// </summary>
        public static int CountTargets(IEnumerable<ISequenceItem> items)
        {
            if (items is null) return 0;

            var count = 0;
            foreach (var item in items)
            {
                if (IsRootBookkeeping(item)) continue;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Root items that are mount and camera bookkeeping rather than real
        /// plans, and so must not be counted or named as targets:
        /// <see cref="SetTracking"/> and <see cref="SetReadoutMode"/>.
        /// </summary>
        public static bool IsRootBookkeeping(ISequenceItem item) =>
            item is SetReadoutMode || item is SetTracking;

        public static string DescribeTargets(IEnumerable<ISequenceItem> items)
            => Describe(TargetNames(items));

        /// <summary>
        /// The greatest number of names listed by Describe before the rest collapse into a count.
        /// </summary>
        private const int DescribeCap = 8;

        /// <summary>12 names is the dialog's problem; an ops notification is a
        /// single line and said so before this cap existed. Past eight the rest
        /// collapse to a count, and the count is always honest.</summary>
        public static string Describe(IReadOnlyList<string> names)
        {
            // Null and an empty list read the same to the user.
            if (names is null || names.Count == 0) return "no targets";

            // Example: with 11 names, the first 8 are joined and ", +3 more" follows; at exactly 8
            // all of them are listed.
            return names.Count <= DescribeCap
                ? string.Join(", ", names)
                : string.Join(", ", names.Take(DescribeCap)) + $", +{names.Count - DescribeCap} more";
        }

        public static IReadOnlyList<string> TargetNames(IEnumerable<ISequenceItem> items)
        {
            return (items ?? Enumerable.Empty<ISequenceItem>())
                .Where(item => !IsRootBookkeeping(item))
                .Select(item =>
                {
                    // Prefers the deep-sky target's name, then the item's own name, so a target
                    // always gets a label.
                    var name = (item as IDeepSkyObjectContainer)?.Target?.TargetName;

                    if (!string.IsNullOrWhiteSpace(name)) return name;
                    if (!string.IsNullOrWhiteSpace(item?.Name)) return item.Name;

                    return "(unnamed)";
                })
                .ToList();
        }
    }
}
