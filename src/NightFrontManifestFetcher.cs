using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront
{
    /// <summary>
    /// Fetches a remote NightFront catalog manifest.
    ///
    /// This type only moves bytes, under a transport rule: a bounded size and a bounded
    /// wait. HTTPS, HTTP, and <c>file://</c> paths are accepted.
    /// </summary>
    public static class NightFrontManifestFetcher
    {
        /// <summary>The largest manifest accepted, in bytes.</summary>
        public const int MaxBytes = 256 * 1024;

        /// <summary>
        /// This is the default wall-clock limit for one whole fetch, covering connecting, the
        /// headers and the body together.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = System.TimeSpan.FromSeconds(15);

        /// <summary>A transport failure, a timeout, and the size cap all read the same
        /// here: the file is not reachable, and it is what the caller has to say.</summary>
        public static Task<NightFrontFetchResult> FetchAsync(
            string url, string userAgent, CancellationToken token)
        {
            return FetchAsync(url, userAgent, DefaultTimeout, token);
        }

        internal static async Task<NightFrontFetchResult> FetchAsync(
            string url, string userAgent, TimeSpan timeout, CancellationToken token)
        {
            try
            {
                // The address is trimmed before parsing; null or relative addresses fail here
                // without any I/O.
                if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
                {
                    return NightFrontFetchResult.Failed(
                        "not an address: " + Clip(url));
                }

                // One deadline covers the whole fetch; the caller's own cancellation is
                // linked in so it still surfaces as cancellation.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(timeout);

                byte[] body;
                if (uri.IsFile)
                {
                    // Shared read/write/delete so a writer replacing the file does not make
                    // this read fail.
                    using var file = new System.IO.FileStream(
                        uri.LocalPath,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read
                            | System.IO.FileShare.Write
                            | System.IO.FileShare.Delete);

                    body = await ReadCappedAsync(file, deadline.Token)
                        .ConfigureAwait(false);
                }
                else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    // TryParseAdd ignores a user agent it cannot parse instead of throwing, so the
                    // request is still sent.
                    request.Headers.UserAgent.TryParseAdd(userAgent);

                    // ResponseHeadersRead: the headers are judged before a byte of the body
                    // is buffered. The deadline covers both waits that can stall — the
                    // request and the body.
                    using var response = await Shared.Value.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            deadline.Token)
                        .ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        return NightFrontFetchResult.Failed(
                            "HTTP " + ((int)response.StatusCode));
                    }

                    // The declared length is only a hint; a body without Content-Length, or one
                    // that lies about it, is still capped in ReadCappedAsync.
                    if (response.Content.Headers.ContentLength > MaxBytes)
                    {
                        return TooLarge();
                    }

                    using var stream = await response.Content
                        .ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);

                    body = await ReadCappedAsync(stream, deadline.Token)
                        .ConfigureAwait(false);
                }
                else
                {
                    return NightFrontFetchResult.Failed(
                        "unsupported address scheme: " + uri.Scheme);
                }

                // A null body means ReadCappedAsync passed the cap; an empty file gives an empty
                // array and is returned as empty text.
                if (body == null)
                {
                    return TooLarge();
                }

                // A leading UTF-8 BOM is stripped so it is not read as part of the content.
                return NightFrontFetchResult.Ok(
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                        .GetString(body)
                        .TrimStart('\uFEFF'));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // A real cancellation by the caller.
                throw;
            }
            catch (OperationCanceledException)
            {
                // The deadline fired, so it reads as the transport failure it is.
                return NightFrontFetchResult.Failed("timed out");
            }
            catch (Exception exception)
            {
                // Only the exception type and a clipped message are kept, so the result stays on a
                // single short line.
                return NightFrontFetchResult.Failed(
                    exception.GetType().Name + ": " + Clip(exception.Message));
            }
        }

        private static NightFrontFetchResult TooLarge()
        {
            return NightFrontFetchResult.Failed(
                "the manifest is larger than " + MaxBytes + " bytes");
        }

        /// <summary>Null once the cap is passed: the only reading that never confuses
        /// "empty" with "too large".</summary>
        private static async Task<byte[]> ReadCappedAsync(
            System.IO.Stream stream, CancellationToken token)
        {
            var buffer = new byte[8192];
            using var collected = new System.IO.MemoryStream();

            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)
                .ConfigureAwait(false)) > 0)
            {
                // Check before writing: the copy being made is never allowed to pass the
                // cap, however long a host keeps trickling.
                if (collected.Length + read > MaxBytes)
                {
                    return null;
                }

                collected.Write(buffer, 0, read);
            }

            return collected.ToArray();
        }

        private static string Clip(string text)
        {
            // Line breaks are replaced so the text stays one physical line.
            var clipped = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Messages are cut to at most 200 characters so a long error body or address cannot
            // swamp the failure text.
            return clipped.Length <= 200 ? clipped : clipped.Substring(0, 200);
        }

        /// <summary>One client for the plugin's lifetime. Redirects are followed, bounded
        /// to 3 hops; cookies are off. No client Timeout: the per-request deadline travels
        /// as a linked source above. ConnectTimeout bounds the connection attempt.</summary>
        private static readonly System.Lazy<HttpClient> Shared =
            new(() =>
            {
                var client = new HttpClient(new SocketsHttpHandler
                {
                    AllowAutoRedirect = true,
                    MaxAutomaticRedirections = 3,
                    UseCookies = false,
                    ConnectTimeout = System.TimeSpan.FromSeconds(10),
                });

                // An infinite client Timeout leaves the linked deadline as the only time limit, so
                // a timeout always comes through as the deadline's cancellation.
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                return client;
            });
    }
}
