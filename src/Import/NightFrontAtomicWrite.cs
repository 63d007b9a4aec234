using System;
using System.IO;
using System.Threading;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// The one way NightFront writes a small file: a temp file in the SAME directory,
    /// then a move over the destination, so a reader never meets a half-written file.
    ///
    /// The move is retried on IOException / UnauthorizedAccessException: an overwrite
    /// fails for a moment while a reader holds the destination open, so a sharing
    /// violation is treated as a race rather than a failure. The temp file is removed
    /// on any error.
    /// </summary>
    internal static class NightFrontAtomicWrite
    {
        /// <summary>
        /// Six attempts with five 20 ms pauses between them, about 100 ms in all. The last failure
        /// is thrown instead of retried, because the filter requires attempt &lt; 6.
        /// </summary>
        private const int MoveAttempts = 6;
        private const int MoveRetryDelayMs = 20;

        /// <summary>
        /// A warning that names what a failure was: its type, HRESULT and message. The
        /// HRESULT is in hex: 0x80070005 is denied, 0x80070020 is a sharing violation,
        /// 0x80070070 is a full disk.
        /// </summary>
        public static string Describe(Exception ex)
        {
            if (ex == null)
                return "unknown error";
            // The cast to uint prints a negative HResult as eight hex digits, for example
            // -2147024891 as 80070005.
            var code = unchecked((uint)ex.HResult);
            return $"{ex.GetType().Name} (HRESULT 0x{code:X8}): {ex.Message}";
        }

        /// <summary>
        /// Writes text to path atomically. Returns null on success, or the
        /// exception that stopped it (the caller names it in its warning).
        /// </summary>
        public static Exception TryWriteText(string path, string contents)
        {
            var temp = NewTempPath(path);
            try
            {
                // A write failure leaves nothing behind: any partial temp file is deleted.
                File.WriteAllText(temp, contents);
            }
            catch (Exception ex)
            {
                DeleteQuietly(temp);
                return ex;
            }
            return TryMove(temp, path);
        }

        /// <summary>A temp name in the destination's own directory (same volume, in-place rename).</summary>
        public static string NewTempPath(string path)
        {
            // The suffix is appended to the full path, so the temp file always sits beside the
            // destination and the move is a rename on one volume. A fresh GUID keeps two
            // concurrent writers from sharing a temp file.
            return path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        }

        /// <summary>
        /// Moves an already-written temp file over path, with the same retry as every
        /// other atomic write. Returns null on success or the exception that stopped
        /// it — and DELETES the temp on failure, so no abandoned temp is left standing
        /// next to the destination.
        /// </summary>
        public static Exception TryMove(string tempPath, string path)
        {
            try
            {
                MoveWithRetry(tempPath, path);
                return null;
            }
            catch (Exception ex)
            {
                DeleteQuietly(tempPath);
                return ex;
            }
        }

        public static void DeleteQuietly(string path)
        {
            try { File.Delete(path); }
            catch { /* a stray .tmp is tidy-up only; never fail because of it */ }
        }

        private static void MoveWithRetry(string tempPath, string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // overwrite: true replaces an existing destination in one step, so readers see
                    // either the old file or the new one.
                    File.Move(tempPath, path, overwrite: true);
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < MoveAttempts)
                {
                    Thread.Sleep(MoveRetryDelayMs);
                }
            }
        }
    }
}
