using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// Telegram Bot API over the host's <see cref="HttpClient"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Like Pushover, a message is one request, so it needs nothing beyond the shared client and
    /// <see cref="NightFrontMessagingHttp"/>.
    /// </para>
    /// <para>
    /// <b>Pace, and obey 429.</b> Telegram answers a sender that goes too fast with HTTP <b>429</b>
    /// and names a <c>retry_after</c> in seconds. Sends through this channel are therefore held to one
    /// every <see cref="SendSpacing"/>, and a <c>429</c> is honoured by waiting out its figure once,
    /// as long as that figure is no longer than <see cref="MaxRetryAfter"/>.
    /// </para>
    /// <para>
    /// <b>A changed chat ID is adopted.</b> Telegram answers 400 with
    /// <c>parameters.migrate_to_chat_id</c> when asked for a group that has become a supergroup
    /// under a new ID. That request did not run, so re-sending is safe, and the ID handed back is
    /// carried out in the result.
    /// </para>
    /// <para>
    /// There is no retry on an ordinary 400: it says the message itself was refused, and it would
    /// be refused again.
    /// </para>
    /// </remarks>
    internal sealed class NightFrontTelegramChannel : INightFrontMessageChannel {

        /// <summary>The least time between two sends through this channel.</summary>
        public static readonly TimeSpan SendSpacing = TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// A <c>retry_after</c> longer than this is not waited for; the 429 is reported instead.
        /// </summary>
        public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The wait taken when a 429 carries no usable <c>retry_after</c>.
        /// </summary>
        public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromSeconds(5);

        /// <summary>Telegram's size limit for a photo, 10 MB.</summary>
        public const long MaxPhotoBytes = 10L * 1024 * 1024;

        private readonly string baseUrl;
        private readonly Func<TimeSpan, CancellationToken, Task> pause;
        private readonly Func<DateTime> now;

        /// <summary>Serialises the pacing ledger; the lock is held only around reading and advancing it.</summary>
        private readonly object paceGate = new object();

        /// <summary>
        /// When the next send may leave. The spacing holds for every send through this channel,
        /// including the one after a <c>429</c> answer.
        /// </summary>
        private DateTime nextSlot = DateTime.MinValue;

        public NightFrontTelegramChannel(
            string baseUrl = "https://api.telegram.org",
            Func<TimeSpan, CancellationToken, Task> pause = null,
            Func<DateTime> now = null
        ) {
            this.baseUrl = baseUrl.TrimEnd('/');
            // Injected pause and clock let tests run the spacing and 429 waits without real delay.
            this.pause = pause ?? NightFrontMessagingHttp.RealPause;
            this.now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Calls after the first are kept at least <see cref="SendSpacing"/> behind the one before.
        /// </summary>
        private async Task Pace(CancellationToken cancel) {
            TimeSpan wait;
            // The slot is reserved inside the lock but waited for outside it, so two concurrent
            // sends get successive slots. Example: both arrive at t=0; the first leaves at once,
            // the second is handed t=1s and waits one second.
            lock (paceGate) {
                var current = now();
                // When the channel has been idle, the slot is now rather than a past time, so idle
                // time never builds up a burst of sends.
                var slot = nextSlot > current ? nextSlot : current;
                wait = slot - current;
                nextSlot = slot + SendSpacing;
            }
            if (wait > TimeSpan.Zero) {
                await pause(wait, cancel).ConfigureAwait(false);
            }
        }

        public string Name => "Telegram";
        public long MaxImageBytes => MaxPhotoBytes;
        public bool IsReady(NightFrontMessagingSettings settings) => settings != null && settings.TelegramReady;

        public Task<NightFrontSendResult> SendText(HttpClient client, NightFrontMessagingSettings settings, string title, string body, CancellationToken cancel) {
            // 4096 is the cap applied to message text; the text is built once and shared by both
            // attempts.
            var text = NightFrontMessagingText.Truncate(NightFrontMessagingText.TelegramText(title, body), NightFrontMessagingText.TelegramMaxText);
            return Send(
                client, settings, "sendMessage",
                chatId => new FormUrlEncodedContent(new[] {
                    new KeyValuePair<string, string>("chat_id", chatId),
                    new KeyValuePair<string, string>("text", text),
                }),
                NightFrontMessagingHttp.RequestTimeout, cancel
            );
        }

        public Task<NightFrontSendResult> SendImage(HttpClient client, NightFrontMessagingSettings settings, byte[] jpeg, string caption, CancellationToken cancel) {
            // A null caption becomes empty; captions are held to 1024.
            var text = NightFrontMessagingText.Truncate(caption ?? string.Empty, NightFrontMessagingText.TelegramMaxCaption);
            return Send(
                client, settings, "sendPhoto",
                chatId => {
                    // Content is built inside the factory so each attempt gets a fresh form; an
                    // HttpContent that has been sent is not sent again.
                    var form = new MultipartFormDataContent {
                        { new StringContent(chatId), "chat_id" },
                        { new StringContent(text), "caption" },
                    };
                    var picture = new ByteArrayContent(jpeg);
                    picture.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    // The file name is what makes the part upload as a file rather than a plain
                    // field.
                    form.Add(picture, "photo", "light.jpg");
                    return form;
                },
                NightFrontMessagingHttp.ImageRequestTimeout, cancel
            );
        }

        /// <summary>Posts to one Bot API method, with pacing, one 429 wait, and the migration adopted.</summary>
        /// <param name="content">Built per attempt; content objects are single use.</param>
        private async Task<NightFrontSendResult> Send(
            HttpClient client,
            NightFrontMessagingSettings settings,
            string method,
            Func<string, HttpContent> content,
            TimeSpan timeout,
            CancellationToken cancel
        ) {
            // Built before any send so every message, including the raw description, can be
            // scrubbed of the token and other secrets.
            var redactor = new NightFrontRedactor(settings.Secrets());
            // The Bot API takes the token in the URL path.
            var url = $"{baseUrl}/bot{settings.TelegramBotToken.Trim()}/{method}";
            // Null token or chat ID throws; IsReady is expected to have been checked first.
            var chatId = settings.TelegramChatId.Trim();

            var wire = await Paced(client, url, () => content(chatId), timeout, cancel).ConfigureAwait(false);

            // Telegram now answers this chat under a different ID. The request did not post, so
            // sending to the adopted ID instead loses nothing.
            var adopted = MigrateTo(wire);
            if (adopted == null) {
                // The first chat ID still stands, so no adopted ID is passed on.
                return Interpret(wire, redactor, null);
            }

            // Only one migration is followed; if the adopted ID answers with another migration,
            // that 400 is reported as is.
            var moved = await Paced(client, url, () => content(adopted), timeout, cancel).ConfigureAwait(false);
            // The adopted ID rides out even on failure, though only Ok stores it in the result.
            return Interpret(moved, redactor, adopted);
        }

        /// <summary>
        /// Spacing and one 429 wait around <see cref="Attempt"/>.
        /// </summary>
        /// <remarks>
        /// A <c>429</c> is handled here rather than inside <see cref="NightFrontMessagingHttp.WithOneRetry"/>,
        /// which waits a fixed time and only retries server errors and connect failures. The returned
        /// result then carries the second wire, marked as retried.
        /// </remarks>
        private async Task<NightFrontWire> Paced(HttpClient client, string url, Func<HttpContent> content, TimeSpan timeout, CancellationToken cancel) {
            await Pace(cancel).ConfigureAwait(false);
            var wire = await Attempt(client, url, content, timeout, cancel).ConfigureAwait(false);
            // Transport faults and every status but 429 go back untouched; 5xx and connect retries
            // already happened inside Attempt.
            if (wire.IsTransport || wire.Status != (int)HttpStatusCode.TooManyRequests) {
                return wire;
            }
            var after = RetryAfter(wire);
            // A figure too long to wait out is reported as the 429 rather than stalling the
            // night's notifications.
            if (after > MaxRetryAfter) {
                return wire;
            }
            await pause(after, cancel).ConfigureAwait(false);
            // Pacing again after the wait keeps the retry inside the shared spacing, so a send
            // queued during the wait is not doubled up with it.
            await Pace(cancel).ConfigureAwait(false);
            var retried = await Attempt(client, url, content, timeout, cancel).ConfigureAwait(false);
            // Set after the fact so a 429 retry reads as retried even when the second attempt
            // itself went straight through.
            retried.Retried = true;
            return retried;
        }

        /// <summary>
        /// The wait a 429 asks for, in seconds at Telegram's <c>parameters.retry_after</c>; the
        /// <see cref="DefaultRetryAfter"/> when Telegram omits it or gives one that is not a usable number.
        /// </summary>
        /// <remarks>
        /// Only a numeric token between zero and a million seconds is taken, and never less than one second.
        /// </remarks>
        internal static TimeSpan RetryAfter(NightFrontWire wire) {
            // Any unparsable body, or one missing either key, yields null here and falls to the
            // default.
            var retryAfter = NightFrontPushoverChannel.Parse(wire.Body)?["parameters"]?["retry_after"];
            if (retryAfter != null
                && (retryAfter.Type == JTokenType.Integer || retryAfter.Type == JTokenType.Float)
            ) {
                var seconds = retryAfter.Value<double>();
                // Negative, NaN or huge values are refused; 1e6 keeps TimeSpan.FromSeconds far
                // from overflow. A 0 or 0.3 becomes one second.
                if (seconds >= 0 && seconds < 1e6) {
                    return TimeSpan.FromSeconds(Math.Max(1, seconds));
                }
            }
            return DefaultRetryAfter;
        }

        /// <summary>
        /// Builds and sends one request. Every attempt builds fresh content.
        /// </summary>
        private Task<NightFrontWire> Attempt(HttpClient client, string url, Func<HttpContent> content, TimeSpan timeout, CancellationToken cancel) {
            return NightFrontMessagingHttp.WithOneRetry(
                () => NightFrontMessagingHttp.Exchange(
                    client,
                    () => new HttpRequestMessage(HttpMethod.Post, url) { Content = content() },
                    timeout, cancel
                ),
                pause, cancel
            );
        }

        /// <summary>
        /// The chat ID Telegram now answers to, or null. A 400's <c>parameters.migrate_to_chat_id</c>.
        /// </summary>
        internal static string MigrateTo(NightFrontWire wire) {
            // Only a 400 can carry a migration; a transport fault has no body to read.
            if (wire.IsTransport || wire.Status != (int)HttpStatusCode.BadRequest) {
                return null;
            }
            var migrated = NightFrontPushoverChannel.Parse(wire.Body)?["parameters"]?["migrate_to_chat_id"];
            // Only an integer token counts; a string ID is ignored and the 400 is reported.
            // Example: -1001234 becomes "-1001234", formatted invariant so no culture adds
            // separators.
            return migrated != null && migrated.Type == JTokenType.Integer
                ? migrated.Value<long>().ToString(CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>HTTP status to result. Telegram's own description is added where it gave one.</summary>
        internal static NightFrontSendResult Interpret(NightFrontWire wire, NightFrontRedactor redactor, string adopted) {
            if (wire.IsTransport) {
                return NightFrontSendResult.Failed(wire.Transport, NightFrontMessagingHttp.TransportMessage("Telegram", wire, redactor));
            }

            var body = NightFrontPushoverChannel.Parse(wire.Body);
            var ok = body?["ok"];
            // Null when "ok" is absent or not a boolean, kept apart from an explicit false.
            bool? accepted = ok != null && ok.Type == JTokenType.Boolean ? ok.Value<bool>() : (bool?)null;

            var raw = body?["description"] is JToken d && d.Type == JTokenType.String ? d.Value<string>() : null;
            var said = string.IsNullOrWhiteSpace(raw)
                ? string.Empty
                : ": " + NightFrontMessagingText.Truncate(redactor.Redact(raw), 200);
            var note = wire.Retried ? ", after one retry" : string.Empty;

            if (wire.Status >= 200 && wire.Status <= 299) {
                if (accepted == true) {
                    return NightFrontSendResult.Ok(adopted);
                }
                // An explicit ok:false on a 2xx is a refusal; anything else unreadable is reported
                // as possibly delivered.
                if (accepted != false) {
                    // A 2xx whose body will not read: the send may have landed.
                    return NightFrontSendResult.Failed(
                        NightFrontSendFailure.Malformed,
                        redactor.Redact($"Telegram sent a reply that could not be read (HTTP {wire.Status}); it may or may not have been delivered")
                    );
                }
                return NightFrontSendResult.Failed(NightFrontSendFailure.Refused, redactor.Redact("Telegram did not accept it" + said));
            }

            switch ((HttpStatusCode)wire.Status) {
                case HttpStatusCode.Unauthorized:
                    // Fixed wording with nothing from the reply, so no redaction is needed.
                    return NightFrontSendResult.Failed(NightFrontSendFailure.Refused, "Telegram rejected the bot token (HTTP 401); check it on the Options page");
                case HttpStatusCode.Forbidden:
                    // Bots cannot start conversations: the chat has to message the bot first, and a bot
                    // removed from a group answers this to every send until it is added back.
                    return NightFrontSendResult.Failed(NightFrontSendFailure.Refused, redactor.Redact("Telegram refused (HTTP 403): the bot was blocked or removed from that chat"));
                case HttpStatusCode.TooManyRequests:
                    return NightFrontSendResult.Failed(NightFrontSendFailure.RateLimited, redactor.Redact("Telegram is rate-limiting this bot (HTTP 429)" + said + note));
                default:
                    // A 5xx reaching here has already had its one retry inside Attempt.
                    if (wire.Status >= 500 && wire.Status <= 599) {
                        return NightFrontSendResult.Failed(NightFrontSendFailure.Server, redactor.Redact($"Telegram had a server error (HTTP {wire.Status}){said}{note}"));
                    }
                    // The 400 says what was wrong with the bytes sent; no retry will change them.
                    return NightFrontSendResult.Failed(NightFrontSendFailure.Refused, redactor.Redact($"Telegram refused it (HTTP {wire.Status})" + said));
            }
        }
    }
}
