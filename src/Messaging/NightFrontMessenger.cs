using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Messaging
{
    /// <summary>
    /// Sends Activity events and finished lights to the user's Pushover or Telegram,
    /// off the calling thread. A full queue drops its oldest entry and counts the drop
    /// for the status view; a failure is never surfaced as a popup, only remembered for
    /// the status view and logged once per observing night.
    /// </summary>
    public sealed class NightFrontMessenger : IDisposable
    {
        /// <summary>
        /// How long NightFront waits for the notices already queued when NINA closes,
        /// and no longer.
        /// </summary>
        public static readonly TimeSpan TeardownDrainBudget = TimeSpan.FromSeconds(2);

        public const int DefaultMaxQueuedMessages = 200;

        /// <summary>Images that may wait to be delivered.</summary>
        public const int MaxQueuedImages = 3;

        private readonly Func<NightFrontMessagingSettings> settings;
        private readonly Func<HttpMessageHandler> handlerFactory;
        private readonly IReadOnlyList<INightFrontMessageChannel> channels;
        private readonly Func<DateTime> clock;
        private readonly Action<string> logWarning;
        private readonly Action<string> saveChatId;
        private readonly int maxQueuedMessages;

        private readonly object gate = new object();
        private readonly LinkedList<(string Title, string Body)> messages =
            new LinkedList<(string Title, string Body)>();
        private readonly LinkedList<NightFrontImageJob> images = new LinkedList<NightFrontImageJob>();
        private readonly SemaphoreSlim messageSignal = new SemaphoreSlim(0);
        private readonly SemaphoreSlim imageSignal = new SemaphoreSlim(0);
        private readonly ManualResetEventSlim messagesIdle = new ManualResetEventSlim(true);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly HashSet<string> latched = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> status = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> lastImageAdmitted =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> imagesSkipped = new Dictionary<string, int>(StringComparer.Ordinal);

        // One stamp per ADMISSION, not per shot. An image keeps its ticket until it is
        // actually delivered: a send that fails puts back the interval it was waiting in
        // and counts what it cost, so a failed send can never spend the window and hide
        // the failure as merely skipped frames. imageStamps is only the ABA guard: an
        // older ticket that comes back after a later one was spent must not hand back
        // this admission's reservation or re-count its skips.
        private readonly Dictionary<string, long> imageStamps = new Dictionary<string, long>(StringComparer.Ordinal);
        private System.Threading.Tasks.Task messageWorker;
        private System.Threading.Tasks.Task imageWorker;
        private bool messageSending;
        private bool closing;
        private HttpClient client;
        private int droppedMessages;
        private int droppedImages;

        public NightFrontMessenger(
            Func<NightFrontMessagingSettings> settings,
            Func<HttpMessageHandler> handlerFactory = null,
            IEnumerable<object> channels = null,
            Func<DateTime> clock = null,
            Action<string> logWarning = null,
            Action<string> saveChatId = null,
            int maxQueuedMessages = DefaultMaxQueuedMessages)
        {
            // A provider that returns null is read through ReadSettings, which falls back to
            // default settings the same way.
            this.settings = settings ?? (() => new NightFrontMessagingSettings());
            this.handlerFactory = handlerFactory ?? (() => NightFrontMessagingHttp.DefaultHandler());
            // Entries that are not INightFrontMessageChannel are dropped silently. An empty
            // sequence leaves no channels at all; only null brings in the two built-in services.
            this.channels = channels?.OfType<INightFrontMessageChannel>().ToList() ?? new List<INightFrontMessageChannel>
            {
                new NightFrontPushoverChannel(BaseUrl("https://api.pushover.net"), null),
                new NightFrontTelegramChannel(BaseUrl("https://api.telegram.org"), null, null),
            };
            this.clock = clock ?? (() => DateTime.Now);
            this.logWarning = logWarning ?? (line => Logger.Warning(line));
            this.saveChatId = saveChatId;
            // The floor of 1 keeps RemoveFirst in Enqueue from ever running on an empty list. With
            // a cap of 0, Count >= 0 would always hold.
            this.maxQueuedMessages = Math.Max(1, maxQueuedMessages);
        }

        /// <summary>The environment variable that points both services' addresses at a stand-in.</summary>
        public const string BaseUrlVariable = "NIGHTFRONT_MESSAGING_URL";

        /// <summary>The stand-in's address when the variable names one, else the service's own.</summary>
        private static string BaseUrl(string serviceUrl)
        {
            var overridden = Environment.GetEnvironmentVariable(BaseUrlVariable)?.Trim();
            return string.IsNullOrEmpty(overridden) ? serviceUrl : overridden;
        }

        /// <summary>Raised when the status shown for a service changes.</summary>
        public event EventHandler StatusChanged;

        /// <summary>True while an HTTP client is open.</summary>
        public bool HasClient
        {
            get { lock (gate) { return client != null; } }
        }

        /// <summary>Notices shed because the queue was full. Surfaced in the status view.</summary>
        public int DroppedMessages
        {
            get { lock (gate) { return droppedMessages; } }
        }

        public int DroppedImages
        {
            get { lock (gate) { return droppedImages; } }
        }

        /// <summary>The last-send line for a service, for the Options status view.</summary>
        public string StatusOf(string service)
        {
            lock (gate)
            {
                return status.TryGetValue(service, out var line) ? line : "Nothing sent yet.";
            }
        }

        private NightFrontMessagingSettings ReadSettings()
        {
            // A throwing or null provider yields default settings, so a settings fault cannot
            // break the Activity hook or a queue loop.
            try { return settings() ?? new NightFrontMessagingSettings(); }
            catch (Exception) { return new NightFrontMessagingSettings(); }
        }

        // ---------------------------------------------------------------- notices

        /// <summary>The one NightFront Activity hook: message what just happened.</summary>
        public void Forward(NightFrontActivityEntry entry)
        {
            try
            {
                if (entry == null || !ReadSettings().AnyReady)
                    return;
                Enqueue(NightFrontMessagingText.Title(entry), NightFrontMessagingText.Body(entry));
            }
            catch (Exception ex)
            {
                // Never let a send queue take the Activity hook with it.
                Logger.Warning("NightFront: a message could not be queued: " + ex.GetType().Name);
            }
        }

        private void Enqueue(string title, string body)
        {
            bool dropped = false;
            lock (gate)
            {
                // After Shutdown or Dispose starts, notices are refused, so the drain wait only
                // covers what was already queued.
                if (closing)
                    return;
                // The semaphore holds one permit per queued notice. A drop removes one and adds
                // one, so no permit is released and the count still matches the list.
                if (messages.Count >= maxQueuedMessages)
                {
                    messages.RemoveFirst();
                    droppedMessages++;
                    dropped = true;
                }
                else
                {
                    // Only a notice that will fit is counted to be sent.
                    messageSignal.Release();
                }
                messages.AddLast((title, body));
                // Reset under the same lock as AddLast, so Shutdown can never see the queue as
                // idle while this notice waits.
                messagesIdle.Reset();
                // The worker starts lazily on the first notice and stays up until stop is
                // cancelled.
                if (messageWorker == null)
                    messageWorker = Task.Run(MessageLoop);
            }
            if (dropped)
                RaiseStatusChanged();
        }

        private async Task MessageLoop()
        {
            while (true)
            {
                try { await messageSignal.WaitAsync(stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                (string Title, string Body) next;
                lock (gate)
                {
                    // Permits can outnumber entries, for example after a close. This branch
                    // consumes such a permit without sending.
                    if (messages.Count == 0)
                    {
                        // A permit with nothing behind it: the queue is idle unless a
                        // send is still running.
                        if (!messageSending)
                            messagesIdle.Set();
                        continue;
                    }
                    next = messages.First.Value;
                    messages.RemoveFirst();
                    // The flag keeps messagesIdle unset while a notice is out of the list but not
                    // yet answered. Otherwise Shutdown could return before the last send finished.
                    messageSending = true;
                }
                try
                {
                    var snapshot = ReadSettings();
                    // Settings are read once per notice, so every service sees the same snapshot
                    // for it.
                    foreach (var channel in channels.Where(c => c.IsReady(snapshot)))
                    {
                        var result = await Send(channel, snapshot, "a message",
                            (http, snapshot, token) => channel.SendText(http, snapshot, next.Title, next.Body, token))
                            .ConfigureAwait(false);
                        // Leaving here skips no cleanup: the finally still clears messageSending
                        // and may set messagesIdle.
                        if (result == null)
                            return; // NINA is closing
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        messageSending = false;
                        // The idle event is set only when the list is empty too, so a notice
                        // queued during the send keeps Shutdown waiting.
                        if (messages.Count == 0)
                            messagesIdle.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Delivers one attempt and keeps its receipt, off the calling thread. An attempt
        /// the close cancels settles out of the status, so the screen never names a
        /// failure the server did not answer.
        /// </summary>
        private async Task<NightFrontSendResult> Send(
            INightFrontMessageChannel channel,
            NightFrontMessagingSettings snapshot,
            string what,
            Func<HttpClient, NightFrontMessagingSettings, CancellationToken, Task<NightFrontSendResult>> send)
        {
            NightFrontSendResult result;
            try
            {
                result = await send(Client(), snapshot, stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Null means only "cancelled by close". Status is not touched, so nothing reports
                // a failure the server never answered.
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a Network failure, so callers always get a result
                // and never an exception.
                result = NightFrontSendResult.Failed(
                    NightFrontSendFailure.Network,
                    channel.Name + " could not be reached (" + ex.GetType().Name + ")");
            }
            Note(channel.Name, what, result);

            // A chat that answers under a new id has that id adopted and saved.
            if (result.Delivered && !string.IsNullOrWhiteSpace(result.AdoptedChatId))
            {
                try { saveChatId?.Invoke(result.AdoptedChatId); }
                catch (Exception ex)
                {
                    logWarning("NightFront: the new Telegram chat id could not be saved (" +
                               ex.GetType().Name + ").");
                }
            }
            return result;
        }

        private HttpClient Client()
        {
            // A caller that began after NINA began closing cannot open a client nothing
            // would dispose.
            stop.Token.ThrowIfCancellationRequested();
            lock (gate)
                return client ?? (client = new HttpClient(handlerFactory(), disposeHandler: true)
                {
                    Timeout = Timeout.InfiniteTimeSpan,
                });
        }

        private void Note(string service, string what, NightFrontSendResult result)
        {
            var now = clock();
            string log = null;
            lock (gate)
            {
                // The last result always replaces the status line, success or failure.
                status[service] = NightFrontMessagingText.LastSend(now, result.Delivered, result.Message);

                // One line per latch, so a day with no connection is not a log measured in
                // frames. The latch clears when the same service then sends.
                var prefix = service + "|";
                if (result.Delivered)
                {
                    // A success clears every latch of this service, so the next failure is logged
                    // again the same night.
                    latched.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
                }
                else
                {
                    // The key is service|night|what|failure kind. For example,
                    // "Telegram|2024-03-01|an image|Network" logs once. A Refused failure on that
                    // night, or a failed message instead of an image, logs once more.
                    var day = NightFrontMetadataPaths.ObservingNight(now).Date.ToString("yyyy-MM-dd");
                    if (latched.Add($"{prefix}{day}|{what}|{result.Failure}"))
                        log = NightFrontMessagingText.LogFailure(service, what, result.Message);
                }
            }
            if (log != null)
            {
                // The warning is written outside the lock, so a slow logger cannot hold up the
                // queues.
                try { logWarning(log); }
                catch (Exception) { /* a failing log must not stop the status update */ }
            }
            RaiseStatusChanged();
        }

        private void RaiseStatusChanged()
        {
            // Raised from worker threads. Handlers must marshal to the UI themselves.
            try { StatusChanged?.Invoke(this, EventArgs.Empty); }
            catch (Exception) { /* a failing handler must not stop the send queue */ }
        }

        /// <summary>Sends a test message to one service, off the calling thread.</summary>
        public System.Threading.Tasks.Task<NightFrontSendResult> SendTest(string service)
        {
            return Task.Run(async () =>
            {
                var snapshot = ReadSettings();

                var channel = channels.FirstOrDefault(c => string.Equals(c.Name, service, StringComparison.Ordinal));
                if (channel == null)
                    return NightFrontSendResult.Failed(NightFrontSendFailure.Refused, "No such service");

                // Assume the service chosen, so the user finds out now rather than when the
                // night ends, without changing what the other service does.
                if (string.Equals(service, "Pushover", StringComparison.Ordinal))
                    snapshot.PushoverOn = true;
                else
                    snapshot.TelegramOn = true;

                if (!channel.IsReady(snapshot))
                {
                    var line = "Not set up: enter the credentials and switch it on.";
                    // The status line is set directly here. Note is not used, so no failure is
                    // latched or logged for an unset service.
                    lock (gate) { status[service] = line; }
                    RaiseStatusChanged();
                    return NightFrontSendResult.Failed(NightFrontSendFailure.Refused, line);
                }

                var now = clock();
                return await Send(channel, snapshot, "a test message",
                    (http, s, token) => channel.SendText(http, s, "NightFront · Test", NightFrontMessagingText.TestBody(now), token))
                    .ConfigureAwait(false)
                    ?? NightFrontSendResult.Failed(NightFrontSendFailure.Network, "NINA is closing");
            });
        }

        // ---------------------------------------------------------------- images

        internal IReadOnlyDictionary<string, int> AdmitImage(DateTime now, NightFrontMessagingSettings snapshot)
        {
            return AdmitImage(now, snapshot, out _);
        }

        /// <summary>
        /// Decides, for one light, which ready services are due an image because enough
        /// time has passed since that service's last one, and how many shots each
        /// skipped since. Each admission gets a ticket so an undelivered image can hand
        /// its reservation back.
        /// </summary>
        internal IReadOnlyDictionary<string, int> AdmitImage(
            DateTime now,
            NightFrontMessagingSettings snapshot,
            out IReadOnlyList<NightFrontImageTicket> tickets)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var list = new List<NightFrontImageTicket>();
            tickets = list;
            lock (gate)
            {
                if (closing)
                    return counts;
                foreach (var channel in channels.Where(c => c.IsReady(snapshot)))
                {
                    // The first image for a service is always due. Equality counts as due: with a
                    // 60 s interval, a shot 60 s after the last admission goes out, and one at 59
                    // s is counted as skipped.
                    var due = !lastImageAdmitted.TryGetValue(channel.Name, out var last)
                              || now - last >= snapshot.ImageInterval
                              // A clock that steps back is treated as due, never as one
                              // that has already had its interval.
                              || now < last;
                    // "Skipped" means shots since the last admission. It is handed to the caption
                    // and reset only when an image is admitted.
                    var skipped = imagesSkipped.TryGetValue(channel.Name, out var s) ? s : 0;
                    if (due)
                    {
                        // Stamps rise by one per admission for each service and never reset, so
                        // only the latest ticket matches in ReleaseImageLocked.
                        var stamp = (imageStamps.TryGetValue(channel.Name, out var s0) ? s0 : 0L) + 1;
                        list.Add(new NightFrontImageTicket
                        {
                            Service = channel.Name,
                            Skipped = skipped,
                            Previous = lastImageAdmitted.TryGetValue(channel.Name, out var p) ? p : (DateTime?)null,
                            Stamp = stamp,
                        });
                        imageStamps[channel.Name] = stamp;
                        lastImageAdmitted[channel.Name] = now;
                        counts[channel.Name] = skipped;
                        imagesSkipped[channel.Name] = 0;
                    }
                    else
                    {
                        imagesSkipped[channel.Name] = skipped + 1;
                    }
                }
            }
            return counts;
        }

        /// <summary>
        /// What an image may weigh: the smallest limit among the named services, or
        /// 5 MiB when none of them is known.
        /// </summary>
        internal long MaxImageBytesFor(IEnumerable<string> services)
        {
            var names = new HashSet<string>(services ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var limits = channels.Where(c => names.Contains(c.Name)).Select(c => c.MaxImageBytes).ToList();
            // With no named known service, the limit is 5242880 bytes, which is 5 MiB.
            return limits.Count > 0 ? limits.Min() : 5242880L;
        }

        /// <summary>
        /// Hands back the reservations of images that were not delivered, so a later
        /// light is admitted again and the skipped shots are still counted.
        /// </summary>
        internal void ReleaseImage(IEnumerable<NightFrontImageTicket> tickets)
        {
            if (tickets == null)
                return;
            lock (gate)
                ReleaseImageLocked(tickets);
        }

        private void ReleaseImageLocked(IEnumerable<NightFrontImageTicket> tickets)
        {
            foreach (var ticket in tickets.Where(t => t != null))
            {
                // Only the latest admission may roll back. A stale ticket would otherwise reopen a
                // window a newer image already used.
                if (!imageStamps.TryGetValue(ticket.Service, out var stamp) || stamp != ticket.Stamp)
                    continue; // an older admission: its window is gone either way
                if (ticket.Previous != null)
                    lastImageAdmitted[ticket.Service] = ticket.Previous.Value;
                else
                    lastImageAdmitted.Remove(ticket.Service);
                // Count this shot and those it absorbed as skipped again.
                imagesSkipped[ticket.Service] = ticket.Skipped + 1
                    + (imagesSkipped.TryGetValue(ticket.Service, out var accrued) ? accrued : 0);
            }
        }

        /// <summary>
        /// A queued light that never got an encoded frame: the stretcher gave back
        /// nothing, whether it failed or timed out. Recorded as undelivered and its
        /// reservation returned.
        /// </summary>
        internal void ImageNotMade(IEnumerable<string> services, IEnumerable<NightFrontImageTicket> tickets)
        {
            var names = new HashSet<string>(services ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Only known services get a status line. Tickets are released for every service either
            // way.
            foreach (var channel in channels.Where(c => names.Contains(c.Name)))
                Note(channel.Name, "an image", NightFrontSendResult.Failed(
                    NightFrontSendFailure.Image, "the light could not be stretched or encoded"));
            ReleaseImage(tickets);
        }

        /// <summary>What is still queued to be delivered.</summary>
        internal IReadOnlyList<NightFrontImageJob> QueuedImages()
        {
            lock (gate)
                return images.ToList();
        }

        /// <summary>
        /// Queues a light's captioned JPEG for delivery off the calling thread.
        /// </summary>
        internal void EnqueueImage(NightFrontImageJob job)
        {
            if (job == null)
                return;
            bool dropped = false;
            lock (gate)
            {
                if (closing)
                    return;
                // Three at a time: the oldest is shed and its reservation handed back.
                if (images.Count >= MaxQueuedImages)
                {
                    var old = images.First.Value;
                    images.RemoveFirst();
                    // A ticket list of null is treated as none, so a shed job with no tickets
                    // still counts as dropped.
                    ReleaseImageLocked(old.Tickets ?? Array.Empty<NightFrontImageTicket>());
                    droppedImages++;
                    dropped = true;
                }
                else
                {
                    imageSignal.Release();
                }
                images.AddLast(job);
                if (imageWorker == null)
                    imageWorker = Task.Run(ImageLoop);
            }
            // Same as a notice shed: the status view is told.
            if (dropped)
                RaiseStatusChanged();
        }

        private async Task ImageLoop()
        {
            while (true)
            {
                NightFrontImageJob job;
                try { await imageSignal.WaitAsync(stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                lock (gate)
                {
                    // Permits left over after Shutdown cleared the list land here and are skipped.
                    if (images.Count == 0)
                        continue;
                    job = images.First.Value;
                    images.RemoveFirst();
                }
                var snapshot = ReadSettings();
                var targets = channels
                    .Where(c => c.IsReady(snapshot) && job.Captions.ContainsKey(c.Name))
                    .ToList();
                if (targets.Count == 0)
                    continue;
                var jpeg = job.Jpeg;
                if (jpeg == null)
                    continue;
                foreach (var channel in targets)
                {
                    var caption = job.Captions[channel.Name];
                    var result = await Send(channel, snapshot, "an image",
                        (http, s, token) => channel.SendImage(http, s, jpeg, caption, token))
                        .ConfigureAwait(false);
                    if (result == null)
                        return; // NINA is closing
                    if (!result.Delivered)
                        ReleaseImage(job.Tickets?.Where(t => t != null && string.Equals(t.Service, channel.Name, StringComparison.Ordinal)));
                }
            }
        }

        // ---------------------------------------------------------------- lifecycle

        /// <summary>
        /// Waits, up to the budget, for the notices already queued to go out, then stops:
        /// queued images are dropped and the in-flight send is cancelled. Returns whether
        /// the notice queue drained in time.
        /// </summary>
        public bool Shutdown(TimeSpan budget)
        {
            bool drained;
            try
            {
                lock (gate)
                {
                    closing = true;
                    images.Clear();
                }
                // Wait returns at once if nothing was queued, because messagesIdle starts set.
                drained = messagesIdle.Wait(budget);
            }
            catch (Exception)
            {
                drained = false;
            }
            // Dispose always runs, even when the wait failed or timed out, and cancels whatever
            // send is still running.
            Dispose();
            return drained;
        }

        public void Dispose()
        {
            HttpClient toClose;
            lock (gate)
            {
                closing = true;
                toClose = client;
                client = null;
            }
            // Cancel comes before the client is disposed, so a pending send ends as a cancellation
            // and is never recorded as a network failure.
            try { stop.Cancel(); }
            catch (ObjectDisposedException) { }
            try { toClose?.Dispose(); }
            catch (Exception) { }
        }
    }
}
