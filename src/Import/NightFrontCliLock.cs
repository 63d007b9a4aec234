using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// One NightFront CLI run at a time, across every NINA process of the user: the holder keeps
    /// a lock file in the temp folder open with no sharing, so any other open of it fails until
    /// the holder disposes. The file itself stays behind; only the open handle is the lock.
    /// </summary>
    public sealed class NightFrontCliLock : IDisposable {
        /// <summary>How long a caller waits for another run to finish before it gives up.</summary>
        public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(30);

        /// <summary>The pause between two tries while the lock is held elsewhere.</summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(250);

        private static readonly string LockPath = Path.Combine(Path.GetTempPath(), "nightfront-cli.lock");

        private FileStream held;

        private NightFrontCliLock(FileStream held) {
            this.held = held;
        }

        /// <summary>True when this instance holds the lock (until it is disposed).</summary>
        public bool Acquired => held != null;

        /// <summary>
        /// Tries to take the lock, trying again until <paramref name="wait"/> has passed. Returns an
        /// instance whose <see cref="Acquired"/> says whether it was taken; dispose it to release.
        /// A cancelled <paramref name="token"/> throws <see cref="OperationCanceledException"/>.
        /// </summary>
        public static NightFrontCliLock TryAcquire(TimeSpan wait, CancellationToken token) {
            var waited = Stopwatch.StartNew();
            while (true) {
                token.ThrowIfCancellationRequested();
                try {
                    return new NightFrontCliLock(new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                } catch (IOException) {
                    // Another run holds the file open.
                }

                var left = wait - waited.Elapsed;
                if (left <= TimeSpan.Zero) {
                    return new NightFrontCliLock(null);
                }

                token.WaitHandle.WaitOne(left < RetryInterval ? left : RetryInterval);
            }
        }

        /// <summary>Releases the lock when it was taken; a second call does nothing.</summary>
        public void Dispose() {
            Interlocked.Exchange(ref held, null)?.Dispose();
        }
    }
}
