/*
 * Sends NightFront text and images to Pushover's message endpoint and turns each HTTP reply into a
 * send result. SendText and SendImage build the same four form fields, then hand Post a factory
 * that builds the request content. Post runs the shared single-retry exchange, which creates the
 * request through that factory, so each attempt gets its own content object. Interpret then weighs
 * the JSON status field together with the HTTP code. Every failure text passes through a redactor
 * built from the settings' secrets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Messaging
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// Delivers NightFront messages through Pushover's message API.
    /// </summary>
    /// <remarks>
    /// https://pushover.net/api. A message goes out as a form post; an
    /// image is sent as one multipart message with the caption's first
    /// line as its title.
    /// 
    /// A 5xx reply is reported as a server error, noting whether it came
    /// after a retry; a 429 reply as the application being over its limit.
    /// A 2xx reply whose status field says the message was not accepted is
    /// a failure, not a delivery.
    /// </remarks>
    internal sealed class NightFrontPushoverChannel : INightFrontMessageChannel
    {
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes. MaxImageBytes exposes it as this channel's limit for
        /// an encoded image.
        /// </summary>
        public const long MaxAttachmentBytes = 5L * 1024 * 1024;

        private readonly string baseUrl;
        private readonly Func<TimeSpan, CancellationToken, Task> pause;

        public NightFrontPushoverChannel( string baseUrl = "https://api.pushover.net",
                                          Func<TimeSpan, CancellationToken, Task> pause = null )
        {
            this.baseUrl = baseUrl.TrimEnd( '/' );
            // The pause is passed to WithOneRetry in Post as the wait between attempts. A test can
            // supply one that returns at once.
            this.pause   = pause ?? NightFrontMessagingHttp.RealPause;
        }

        public string Name => "Pushover";

        public long MaxImageBytes => MaxAttachmentBytes;

        /// <summary>
        /// Readiness rests only on the settings' PushoverReady flag. Null settings count as not
        /// ready.
        /// </summary>
        public bool IsReady( NightFrontMessagingSettings settings )
        {
            return settings != null && settings.PushoverReady;
        }

        public Task<NightFrontSendResult> SendText( HttpClient client,
                                                    NightFrontMessagingSettings settings,
                                                    string title,
                                                    string body,
                                                    CancellationToken cancel )
        {
            // The fields are computed once, outside the factory, so every attempt of a retried
            // post carries the same values. The factory only wraps them in new form content.
            var fields = Fields( settings, title, body );
            return this.Post( client, settings, () => new FormUrlEncodedContent( fields ),
                              NightFrontMessagingHttp.RequestTimeout, cancel );
        }

        public Task<NightFrontSendResult> SendImage( HttpClient client,
                                                     NightFrontMessagingSettings settings,
                                                     byte[]               jpeg,
                                                     string               caption,
                                                     CancellationToken    cancel )
        {
            // Only the text before the first '\n' becomes the title. For example, a caption
            // "M31\nHa 300 s" gives the title "M31", while the message keeps the whole caption. A
            // null caption becomes an empty string.
            var firstLine = ( caption ?? string.Empty ).Split( '\n' )[ 0 ];
            var fields    = Fields( settings, firstLine, caption );

            // Each call builds a new multipart body: every field as a string part, plus the JPEG
            // under the field "attachment" with the file name "light.jpg".
            return this.Post( client, settings, () => {
                       var content = new MultipartFormDataContent();
                       foreach( var field in fields )
                       {
                           content.Add( new StringContent( field.Value ), field.Key );
                       }

                       var image = new ByteArrayContent( jpeg );
                       image.Headers.ContentType = new MediaTypeHeaderValue( "image/jpeg" );
                       content.Add( image, "attachment", "light.jpg" );
                       return content;
                   }, NightFrontMessagingHttp.ImageRequestTimeout, cancel );
        }

        /// <summary>
        /// Token and user key are trimmed of surrounding whitespace. The title is cut to
        /// PushoverMaxTitle and the message to PushoverMaxMessage. A blank body falls back to the
        /// title, so the message field repeats it.
        /// </summary>
        private static List<KeyValuePair<string, string>> Fields( NightFrontMessagingSettings settings,
                                                                  string title, string body )
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>( "token", settings.PushoverAppToken.Trim() ),
                new KeyValuePair<string, string>( "user", settings.PushoverUserKey.Trim() ),
                new KeyValuePair<string, string>( "title", NightFrontMessagingText.Truncate( title, NightFrontMessagingText.PushoverMaxTitle ) ),
                new KeyValuePair<string, string>( "message",
                                                  NightFrontMessagingText.Truncate(
                                                      string.IsNullOrWhiteSpace( body ) ? title : body,
                                                      NightFrontMessagingText.PushoverMaxMessage ) )
            };
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Posts a message or an image through the shared single-retry
        /// exchange and reads Pushover's reply.
        /// </summary>
        private async Task<NightFrontSendResult> Post( HttpClient client,
                                                       NightFrontMessagingSettings settings,
                                                       Func<HttpContent> content,
                                                       TimeSpan timeout,
                                                       CancellationToken cancel )
        {
            // The redactor is built from the current settings on each send, so it masks the
            // secrets in every failure text Interpret returns.
            var redactor = new NightFrontRedactor( settings.Secrets() );
            var url = this.baseUrl + "/1/messages.json";

            var wire = await NightFrontMessagingHttp.WithOneRetry( () =>
                    NightFrontMessagingHttp.Exchange(
                        client,
                        () => new HttpRequestMessage( HttpMethod.Post, url ) { Content = content() },
                        timeout, cancel ),
                    this.pause, cancel ).ConfigureAwait( false );

            return Interpret( wire, redactor );
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Reads Pushover's status field, not the HTTP code alone: a reply
        /// with an error page beside an acceptance code is not an
        /// acceptance.
        /// </summary>
        internal static NightFrontSendResult Interpret( NightFrontWire wire, NightFrontRedactor redactor )
        {
            if( wire.IsTransport )
            {
                return NightFrontSendResult.Failed( wire.Transport,
                    NightFrontMessagingHttp.TransportMessage( "Pushover", wire, redactor ) );
            }

            var body   = Parse( wire.Body );
            // A status only counts when it is a JSON integer. A missing field, or a string such as
            // "1", leaves it null.
            var status = ( body?[ "status" ]?.Type == JTokenType.Integer )
                ? body.Value<int>( "status" ) : (int?) null;
            // Only non-blank string entries of "errors" are kept. They are joined with "; ",
            // redacted, cut to 200 characters and prefixed with ": ".
            var errors = ( body?[ "errors" ] as JArray )?
                         .Select( e => e.Type == JTokenType.String ? e.Value<string>() : null )
                         .Where( e => !string.IsNullOrWhiteSpace( e ) )
                         .ToList();
            var why = errors == null || errors.Count == 0
                ? string.Empty
                : ": " + NightFrontMessagingText.Truncate( redactor.Redact( string.Join( "; ", errors ) ), 200 );
            // The retry note is only added to the server-error text.
            var after = wire.Retried ? ", after one retry" : string.Empty;

            // The checks run in order. A 2xx reply with status 1 is delivered. A 2xx reply with no
            // readable status is Malformed. Any other 2xx, for example status 0, is Refused. Then
            // 429 is RateLimited, 500–599 is Server, and any other code, for example 400, is
            // Refused.
            var accepted = wire.Status >= 200 && wire.Status <= 299;

            if( accepted && status == 1 )
            {
                return NightFrontSendResult.Ok();
            }

            if( accepted && status == null )
            {
                // Here the HTTP code says accepted but the body gives no status. The result is
                // therefore reported as uncertain rather than as a refusal.
                return NightFrontSendResult.Failed( NightFrontSendFailure.Malformed,
                    redactor.Redact( "Pushover sent a reply that could not be read (HTTP "
                                   + wire.Status
                                   + "); it may or may not have been delivered" ) );
            }

            if( accepted )
            {
                return NightFrontSendResult.Failed( NightFrontSendFailure.Refused,
                                                    redactor.Redact( "Pushover did not accept it" + why ) );
            }

            if( wire.Status == 429 )
            {
                return NightFrontSendResult.Failed( NightFrontSendFailure.RateLimited,
                    redactor.Redact( "Pushover says this application is over its message limit"
                                   + " (HTTP 429)" + why ) );
            }

            if( wire.Status >= 500 && wire.Status <= 599 )
            {
                return NightFrontSendResult.Failed( NightFrontSendFailure.Server,
                    redactor.Redact( "Pushover had a server error (HTTP " + wire.Status + ")" + after ) );
            }

            return NightFrontSendResult.Failed( NightFrontSendFailure.Refused,
                redactor.Redact( "Pushover refused it (HTTP " + wire.Status + ")" + why ) );
        }

        /// <summary>
        /// Unreadable text yields null, and so does valid JSON that is not an object, such as an
        /// array, because of the "as JObject" cast. Interpret then treats either case as having no
        /// status.
        /// </summary>
        internal static JObject Parse( string body )
        {
            try
            {
                return JToken.Parse( body ?? string.Empty ) as JObject;
            }
            catch( Exception )
            {
                return null;
            }
        }
    }
}
