using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// The plugin's outbound HTTP handler settings, and the exchange every transport builds on.
    /// </summary>
    internal static class NightFrontMessagingHttp {
        /// <summary>
        /// How long establishing a connection may take.
        /// </summary>
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The whole of an ordinary request.
        /// </summary>
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The whole of a request that carries an image.
        /// </summary>
        public static readonly TimeSpan ImageRequestTimeout = TimeSpan.FromSeconds(90);

        /// <summary>One pause before the single retry.</summary>
        public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

        /// <summary>A handler with a connect timeout, no redirects and no cookies.</summary>
        public static HttpMessageHandler DefaultHandler() {
            // Redirects are off so the token-bearing URL is never resent to another host; each
            // caller decides whether to adopt this handler.
            return new SocketsHttpHandler {
                ConnectTimeout = ConnectTimeout,
                AllowAutoRedirect = false,
                UseCookies = false,
            };
        }

        /// <summary>
        /// Sends one request and turns transport trouble into a <see cref="NightFrontWire"/>,
        /// bounded by <paramref name="timeout"/>.
        /// </summary>
        /// <param name="timeout">The budget for this one request.</param>
        /// <remarks>
        /// Only cancellation of <paramref name="cancel"/> itself is rethrown; the request's own
        /// timeout comes back as a transport fault.
        /// </remarks>
        public static async Task<NightFrontWire> Exchange(HttpClient client, Func<HttpRequestMessage> request, TimeSpan timeout, CancellationToken cancel) {
            // The linked source lets the per-request timeout fire while keeping the caller's
            // cancellation distinguishable in the catch below.
            using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                bounded.CancelAfter(timeout);
                try {
                    using (var message = request()) {
                        // ResponseContentRead buffers the whole body inside the timeout, so a
                        // stalled body is caught here too.
                        using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, bounded.Token).ConfigureAwait(false)) {
                            var body = response.Content == null
                                ? string.Empty
                                : await response.Content.ReadAsStringAsync(bounded.Token).ConfigureAwait(false);
                            return NightFrontWire.Response((int)response.StatusCode, body);
                        }
                    }
                } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
                    // The operation was cancelled, not transport trouble.
                    throw;
                } catch (Exception ex) {
                    // Offline, DNS, refused, proxy, socket, TLS or a timeout: all are reported as a fault.
                    return NightFrontWire.Fault(Classify(ex), Describe(ex));
                }
            }
        }

        /// <summary>
        /// Why a transport attempt failed, in the only distinctions the plugin acts on. Walks the
        /// inner exceptions, at most eight deep: a refused or unresolvable connection is Connect,
        /// a cancellation or timeout is Timeout, anything else is Network.
        /// </summary>
        public static NightFrontSendFailure Classify(Exception ex) {
            var depth = 0;
            // The depth cap bounds the walk on a long or looping chain; depth counts the outer
            // exception as one.
            for (var inner = ex; inner != null && depth++ < 8; inner = inner.InnerException) {
                if (inner is HttpRequestException http
                    && (http.HttpRequestError == HttpRequestError.ConnectionError || http.HttpRequestError == HttpRequestError.NameResolutionError)) {
                    return NightFrontSendFailure.Connect;
                }
                if (inner is SocketException socket
                    && (socket.SocketErrorCode == SocketError.ConnectionRefused
                        || socket.SocketErrorCode == SocketError.HostNotFound
                        || socket.SocketErrorCode == SocketError.HostUnreachable
                        || socket.SocketErrorCode == SocketError.NetworkUnreachable
                        || socket.SocketErrorCode == SocketError.TryAgain)) {
                    return NightFrontSendFailure.Connect;
                }
                // Checked after the connect tests, so a connect failure wrapped in a cancellation
                // still counts as Connect.
                if (inner is OperationCanceledException || inner is TimeoutException) {
                    return NightFrontSendFailure.Timeout;
                }
            }
            return NightFrontSendFailure.Network;
        }

        /// <summary>A short, precise reason for the dialog and Event History. Never a URL or body.</summary>
        public static string Describe(Exception ex) {
            // The cause that says what happened, not a .NET type's display name.
            for (var inner = ex; inner != null; inner = inner.InnerException) {
                // The innermost useful cause wins in order of nesting: a socket code, or a known
                // HttpRequestError; only the enum name is used, never the exception text.
                if (inner is SocketException socket) { return socket.SocketErrorCode.ToString(); }
                if (inner is HttpRequestException http && http.HttpRequestError != HttpRequestError.Unknown) { return http.HttpRequestError.ToString(); }
            }
            return ex.GetType().Name;
        }

        /// <summary>
        /// Tries once more when the first attempt looks transient, pausing
        /// <see cref="RetryDelay"/> between. A genuine refusal (a 4xx) is returned as is: a message
        /// the host said no to will be said no to again, and a second attempt would help nobody.
        /// </summary>
        public static async Task<NightFrontWire> WithOneRetry(Func<Task<NightFrontWire>> attempt, Func<TimeSpan, CancellationToken, Task> pause, CancellationToken cancel) {
            var first = await attempt().ConfigureAwait(false);
            if (!ShouldRetry(first)) {
                return first;
            }
            // Honours cancel: a cancel during the pause throws rather than returning the first
            // wire.
            await pause(RetryDelay, cancel).ConfigureAwait(false);
            var second = await attempt().ConfigureAwait(false);
            second.Retried = true;
            return second;
        }

        /// <summary>
        /// Retried: a transport <b>connect</b> failure, and any 5xx.
        /// Not retried: a timeout or other transport failure, where receipt is unknown, and any 4xx.
        /// </summary>
        public static bool ShouldRetry(NightFrontWire wire) {
            // A timeout is not retried because the first request may already have landed and a
            // retry could send it twice.
            return wire.IsTransport ? wire.Transport == NightFrontSendFailure.Connect : wire.Status >= 500 && wire.Status <= 599;
        }

        /// <summary>
        /// A short message line for the transport outcomes, shared by every channel. The detail is
        /// .NET-generated (never a URL or a body) and is redacted on the same rule as everything else.
        /// </summary>
        public static string TransportMessage(string service, NightFrontWire wire, NightFrontRedactor redactor) {
            string reason;
            switch (wire.Transport) {
                case NightFrontSendFailure.Connect:
                    reason = $"could not connect to {service} ({wire.Detail})";
                    break;
                case NightFrontSendFailure.Timeout:
                    // No answer in time; whether it was delivered is not knowable.
                    reason = $"{service} did not answer in time; it may or may not have been delivered";
                    break;
                default:
                    reason = $"network error talking to {service} ({wire.Detail})";
                    break;
            }
            // The retry note is added before redaction so the whole line goes through the same
            // rule.
            return redactor.Redact(reason + (wire.Retried ? ", after one retry" : string.Empty));
        }

        /// <summary>The real pause; tests substitute their own.</summary>
        public static Task RealPause(TimeSpan delay, CancellationToken cancel) {
            return Task.Delay(delay, cancel);
        }
    }
}
