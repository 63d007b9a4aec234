using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NINA.Core.Utility;
using NINA.Image.ImageData;
using NINA.Image.Interfaces;
using NINA.Profile.Interfaces;
using NINA.WPF.Base.Interfaces.Mediator;

namespace RenvaLix.NINA.Nightfront.Messaging
{
    /// --------------------------------------------------------------------
    /// <summary>
    /// Sends the session's pictures of targets under light-frame capture.
    /// </summary>
    /// <remarks>
    /// NINA writes the frame and only then announces it. The announced
    /// <see cref="ImageSavedEventArgs" /> carries no image data (which rides
    /// only on <see cref="BeforeImageSavedEventArgs" />), so the frame is
    /// noted in the before pass and paired with its announcement by the
    /// frame's own metadata reference.
    /// 
    /// The note does nothing but read and add. The caption's numbers are
    /// read from the completed statistics during the announcement instead.
    /// Whether a frame is a light is read from the frame's metadata; a
    /// system that names the kind differently contributes no images. The
    /// attachment size is read when the announcement is handled, not at
    /// subscription, so a change reaches the next image without restarting
    /// the plugin.
    /// </remarks>
    internal sealed class NightFrontLightImages : IDisposable
    {
        /// --------------------------------------------------------------------
        /// <summary>
        /// How long a frame may wait, un-announced, before it is dropped: a
        /// sequence that stops between the write and the announcement must
        /// not strand the frame for the rest of the session.
        /// </summary>
        public static readonly TimeSpan PendingMaxAge = TimeSpan.FromMinutes( 10 );
        /// <summary>
        /// At most this many frames wait at once; a fifth note drops the oldest, so frames whose
        /// announcement never comes cannot pile up sensor-size image data.
        /// </summary>
        public const  int MaxPending   = 4;

        // A changed preference or edited target set reaches the next frame
        // without a restart; an unreadable container keeps the last good map.
        public static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes( 1 );
        /// <summary>
        /// A choice read longer ago than this starts a fresh background read; the frame that finds
        /// it stale still decides by the old read.
        /// </summary>
        public static readonly TimeSpan ChoiceMaxAge  = TimeSpan.FromMinutes( 2 );

        private readonly IImageSaveMediator                    mediator;
        private readonly Func<IProfile>                        profile;
        private readonly NightFrontMessenger                   messenger;
        private readonly Func<NightFrontMessagingSettings>     settings;
        private readonly Func<IEnumerable<NightFrontPlanTargetRow>> planRows;
        private readonly Func<NightFrontImageChoice>           readChoice;
        private readonly Func<DateTime>                        clock;

        /// <summary>
        /// Renders the stretched image the operator's NINA settings give the
        /// last capture; injectable so the pairing logic is exercised
        /// without NINA's stretch machinery.
        /// </summary>
        private readonly Func<IImageData, IProfile, Task<IRenderedImage>> stretch;

        /// <summary>
        /// Guards pending, sweep, subscribed and choiceRead; the choice itself is volatile and read
        /// without it.
        /// </summary>
        private readonly object       gate   = new object();
        /// <summary>
        /// Lets one stretch and encode run at a time across all frames.
        /// </summary>
        private readonly SemaphoreSlim encodeGate = new SemaphoreSlim( 1, 1 );

        /// <summary>
        /// Keyed by the metadata object itself: the announcement is matched by reference, so an
        /// equal but separate metadata instance never pairs.
        /// </summary>
        private readonly List<( ImageMetaData Meta, Pending Frame )> pending    =
            new List<( ImageMetaData, Pending )>();
        private readonly CancellationTokenSource                 stop       =
            new CancellationTokenSource();

        private Timer                   sweep;
        private volatile NightFrontImageChoice choice;
        private          DateTime       choiceRead = DateTime.MinValue;
        /// <summary>
        /// One while a background read of the choice is under way, zero otherwise; swapped
        /// atomically so reads never overlap.
        /// </summary>
        private          int            choiceReading;
        private          bool           subscribed;

        /// --------------------------------------------------------------------
        /// <summary>
        /// Creates the light-image follower.
        /// </summary>
        /// <param name="mediator">NINA's image-saved mediator.</param>
        /// <param name="profile">The active NINA profile.</param>
        /// <param name="messenger">The shared messenger.</param>
        /// <param name="settings">The current preferences.</param>
        /// <param name="planRows">The targets of the loaded plan.</param>
        /// <param name="readChoice">Reads the chosen targets.</param>
        /// <param name="clock">A clock returning local time; tests supply one.</param>
        /// <param name="stretch">
        /// Renders the stretched image; defaults to NINA's own renderer.
        /// Tests supply one that pairs frames without running the stretch.
        /// </param>
        public NightFrontLightImages( IImageSaveMediator mediator,
                                      Func<IProfile> profile,
                                      NightFrontMessenger messenger,
                                      Func<NightFrontMessagingSettings> settings,
                                      Func<IEnumerable<NightFrontPlanTargetRow>> planRows,
                                      Func<NightFrontImageChoice> readChoice,
                                      Func<DateTime> clock = null,
                                      Func<IImageData, IProfile, Task<IRenderedImage>> stretch = null )
        {
            this.mediator   = mediator;
            this.profile    = profile;
            this.messenger  = messenger;
            this.settings   = settings;
            this.planRows   = planRows;
            this.readChoice = readChoice;
            // Local time, matching ExposureStart once it has been converted to local time for the
            // caption.
            this.clock      = clock ?? ( () => DateTime.Now );
            this.stretch    = stretch ?? NightFrontImageStretch.Stretch;
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Subscribes to the mediator and reads the chosen targets once.
        /// </summary>
        /// <remarks>
        /// When the subscription does not stick at once, it is tried again
        /// every five seconds, at most sixty times, until it does or the
        /// follower is disposed.
        /// </remarks>
        public void Start()
        {
            // Starts a read without waiting, so the first frames may still find no choice and send
            // nothing.
            RefreshChoice();

            lock( gate )
            {
                // A Start after Dispose creates no timer, and a second Start never creates
                // another.
                if( this.sweep == null && !this.stop.IsCancellationRequested )
                {
                    // Sweeps on a timer as well, so a frame stranded after the last capture is
                    // released even when no further frame arrives to evict it.
                    this.sweep = new Timer( _ =>
                    {
                        this.EvictStale();
                    }, null, SweepInterval, SweepInterval );
                }
            }

            if( TrySubscribe() )
            {
                return;
            }

            // The retry runs in the background so Start returns at once; sixty tries five seconds
            // apart give up after about five minutes.
            _ = Task.Run( async () =>
            {
                for( var attempt = 0;
                     attempt < 60 && !this.stop.IsCancellationRequested;
                     attempt++ )
                {
                    try
                    {
                        // Waiting on the stop token makes Dispose end the retry at once instead of
                        // after the delay.
                        await Task.Delay( TimeSpan.FromSeconds( 5 ), this.stop.Token )
                                  .ConfigureAwait( false );
                    }
                    catch( OperationCanceledException )
                    {
                        return;
                    }

                    if( TrySubscribe() )
                    {
                        return;
                    }
                }

                Logger.Warning(
                    "NightFront: images of lights cannot be sent: NINA's image"
                  + " saving could not be followed." );
            } );
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Follows the saving of images, once, and reports whether it now
        /// does.
        /// </summary>
        private bool TrySubscribe()
        {
            lock( this.gate )
            {
                // A stopped follower reports success so the retry loop ends rather than
                // subscribing after Dispose.
                if( this.subscribed || this.stop.IsCancellationRequested )
                {
                    return true;
                }

                try
                {
                    this.mediator.BeforeImageSaved += this.OnBeforeImageSaved;
                }
                catch( Exception )
                {
                    return false;
                }

                try
                {
                    this.mediator.ImageSaved += this.OnImageSaved;
                }
                catch( Exception )
                {
                    // Undoes the first subscription so a failed attempt leaves neither handler
                    // attached and the next try cannot add BeforeImageSaved twice.
                    try
                    {
                        this.mediator.BeforeImageSaved -= this.OnBeforeImageSaved;
                    }
                    catch( Exception )
                    {
                        // already unsubscribed or torn down; leave as is
                    }

                    return false;
                }

                // Set only once both handlers are attached, so Dispose removes exactly what was
                // added.
                this.subscribed = true;
                return true;
            }
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Starts a background read of the chosen targets unless one is
        /// already under way; the handlers never wait on the container.
        /// </summary>
        public void RefreshChoice()
        {
            // A read already running makes this a no-op; the stale check asks again on later
            // frames.
            if( Interlocked.Exchange( ref this.choiceReading, 1 ) == 1 )
            {
                return;
            }

            _ = Task.Run( () =>
            {
                try
                {
                    var next = this.readChoice?.Invoke();
                    // A null result keeps the last good choice rather than clearing it.
                    if( next != null )
                    {
                        this.choice = next;
                    }
                }
                catch( Exception ex )
                {
                    Logger.Debug(
                        "NightFront: the targets for light images could not be read: " + ex.GetType().Name );
                }
                finally
                {
                    lock( this.gate )
                    {
                        // The time is stamped even when the read failed, so a failing container is
                        // retried once every ChoiceMaxAge instead of on every frame.
                        this.choiceRead = this.clock();
                    }

                    // Cleared last, after the timestamp, so a new read cannot start before this
                    // one has recorded its time.
                    Interlocked.Exchange( ref this.choiceReading, 0 );
                }
            } );
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Installs the chosen targets directly and marks them as freshly
        /// read.
        /// </summary>
        internal void SetChoice( NightFrontImageChoice value )
        {
            this.choice = value;

            lock( this.gate )
            {
                this.choiceRead = this.clock();
            }
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// The number of frames awaiting their announcement; for tests only.
        /// </summary>
        internal int PendingCount
        {
            get
            {
                lock( this.gate )
                {
                    return this.pending.Count;
                }
            }
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Drops the frames noted before their announcement for longer than
        /// <see cref="PendingMaxAge" />.
        /// </summary>
        /// <returns>The number of frames dropped; for tests only.</returns>
        internal int EvictStale()
        {
            lock( this.gate )
            {
                return this.EvictStaleLocked();
            }
        }

        private int EvictStaleLocked()
        {
            var now = this.clock();
            // A frame exactly PendingMaxAge old is kept; only one strictly older is dropped.
            return this.pending.RemoveAll( p => now - p.Frame.At > PendingMaxAge );
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Notes a frame of a target under light-frame capture, when its
        /// target matches a target of the loaded plan that is chosen for
        /// images.
        /// </summary>
        /// <remarks>
        /// The image type is taken from the frame's own metadata and matched
        /// against LIGHT alone. The target is looked up by its name among
        /// the targets of the loaded plan.
        /// </remarks>
        internal Task OnBeforeImageSaved( object sender, BeforeImageSavedEventArgs args )
        {
            try
            {
                var image = args?.Image;
                var meta  = image?.MetaData;
                // The match is case-insensitive but otherwise exact; any other spelling of the
                // image type is treated as not a light.
                if( meta == null
                 || !string.Equals( meta.Image?.ImageType, "LIGHT", StringComparison.OrdinalIgnoreCase ) )
                {
                    return Task.CompletedTask;
                }

                var settings = this.settings();
                if( settings == null || !settings.ImagesOn )
                {
                    return Task.CompletedTask;
                }

                // A frame with no target name, or one that is not in the loaded plan, is never
                // noted.
                var owner = NightFrontLightOwner.Match( this.planRows?.Invoke(), meta.Target?.Name );
                if( owner == null )
                {
                    return Task.CompletedTask;
                }

                // A read older than ChoiceMaxAge is refreshed for the next
                // frame; this one decides by the last read.
                var choice = this.choice;
                bool stale;
                lock( this.gate )
                {
                    stale = this.clock() - this.choiceRead > ChoiceMaxAge;
                }

                if( choice == null || stale )
                {
                    this.RefreshChoice();
                }

                // Not a chosen target: send nothing.
                if( choice == null
                 || !choice.Allows( settings.ImageMode, settings.ImageTargetIds,
                     owner.TargetId, owner.Name ) )
                {
                    return Task.CompletedTask;
                }

                lock( this.gate )
                {
                    // Evicting first keeps an expired frame from taking one of the MaxPending
                    // places.
                    this.EvictStaleLocked();
                    if( this.pending.Count >= MaxPending )
                    {
                        // Drops the oldest note, whose announcement is the least likely to still
                        // come.
                        this.pending.RemoveAt( 0 );
                    }

                    this.pending.Add( ( meta, new Pending
                    {
                        Data   = image,
                        Target = owner.Name,
                        At     = this.clock()
                    } ) );
                }
            }
            catch( Exception ex )
            {
                Logger.Debug(
                    "NightFront: a light could not be noted for an image: " + ex.GetType().Name );
            }

            return Task.CompletedTask;
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Completes a noted frame with the statistics its announcement
        /// carries, and gets it stretched and encoded on its own task.
        /// </summary>
        internal void OnImageSaved( object sender, ImageSavedEventArgs args )
        {
            try
            {
                var meta = args?.MetaData;
                if( meta == null )
                {
                    return;
                }

                Pending frame = null;

                lock( this.gate )
                {
                    this.EvictStaleLocked();
                    // The announcement's metadata is the same object the before pass saw; a frame
                    // noted under another reference is never found and ages out.
                    var index = this.pending.FindIndex( p => ReferenceEquals( p.Meta, meta ) );
                    if( index >= 0 )
                    {
                        frame = this.pending[ index ].Frame;
                        // Removed at once, so a repeated announcement cannot send the same frame
                        // twice.
                        this.pending.RemoveAt( index );
                    }
                }

                if( frame == null )
                {
                    return;
                }

                // Read again because preferences may have changed since the frame was noted;
                // turning images off in between drops the frame.
                var settings = this.settings();
                if( settings == null || !settings.ImagesOn )
                {
                    return;
                }

                // Admission runs before the stretch, so a frame no channel will take never costs
                // an encode.
                var sendable = this.messenger.AdmitImage( this.clock(), settings,
                                                          out var tickets );
                if( sendable.Count == 0 )
                {
                    return;
                }

                var analysis = args.StarDetectionAnalysis;
                var hfr      = analysis?.HFR;
                var stars    = analysis?.DetectedStars;
                var filter   = string.IsNullOrWhiteSpace( args.Filter )
                    ? meta.FilterWheel?.Filter
                    : args.Filter;
                // A NaN or non-positive duration falls back to the metadata's exposure time, which
                // may itself be NaN.
                var seconds  = !double.IsNaN( args.Duration ) && args.Duration > 0
                    ? args.Duration
                    : ( meta.Image?.ExposureTime ?? double.NaN );
                // A MinValue start means none was recorded; the note time stands in. A UTC start
                // is shown in local time; any other kind is used as it stands.
                var start    = meta.Image != null && meta.Image.ExposureStart != DateTime.MinValue
                    ? ( meta.Image.ExposureStart.Kind == DateTimeKind.Utc
                        ? meta.Image.ExposureStart.ToLocalTime()
                        : meta.Image.ExposureStart )
                    : frame.At;

                var captions = sendable.ToDictionary( a => a.Key,
                    a => NightFrontMessagingText.ImageCaption( frame.Target, filter, seconds,
                                                               start, hfr, stars, a.Value ),
                    StringComparer.Ordinal );

                var data    = frame.Data;
                // Computed from the channels admitted for this frame, so one JPEG fits all of
                // them.
                var maxBytes = this.messenger.MaxImageBytesFor( sendable.Keys );

                // Off the calling thread: the stretch renders at sensor size.
                _ = Task.Run( () => this.EncodeAndQueue( data, captions, tickets, maxBytes ) );
            }
            catch( Exception ex )
            {
                Logger.Debug(
                    "NightFront: a light could not be queued for an image: " + ex.GetType().Name );
            }
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Stretches the frame with the operator's own stretch settings,
        /// encodes it within the given size limit, and queues the job every
        /// accepted ticket follows.
        /// </summary>
        internal async Task EncodeAndQueue( IImageData data,
                                            IReadOnlyDictionary<string, string> captions,
                                            IReadOnlyList<NightFrontImageTicket> tickets,
                                            long maxBytes )
        {
            byte[] jpeg = null;

            try
            {
                // One encode at a time: the stretch runs NINA's own machinery
                // at sensor size, and back-to-back frames would stack copies.
                await this.encodeGate.WaitAsync( this.stop.Token ).ConfigureAwait( false );

                try
                {
                    var profileNow = this.profile?.Invoke();
                    if( profileNow != null )
                    {
                        var rendered = await this.stretch( data, profileNow ).ConfigureAwait( false );
                        // A Dispose during the stretch stops the encode before it starts.
                        this.stop.Token.ThrowIfCancellationRequested();
                        jpeg = NightFrontJpeg.Encode( rendered?.Image, maxBytes );
                    }
                }
                finally
                {
                    this.encodeGate.Release();
                }
            }
            catch( OperationCanceledException ) when( this.stop.IsCancellationRequested )
            {
                return;
            }
            catch( Exception ex )
            {
                jpeg = null;
                Logger.Debug(
                    "NightFront: a light could not be stretched or encoded: " + ex.GetType().Name );
            }

            // A missing profile or a failed encode also lands here, so every admitted ticket is
            // told the image was not made.
            if( jpeg == null )
            {
                this.messenger.ImageNotMade( captions.Keys, tickets );
                return;
            }

            this.messenger.EnqueueImage( new NightFrontImageJob
            {
                Jpeg     = jpeg,
                Captions = captions,
                Tickets  = tickets
            } );
        }

        /// --------------------------------------------------------------------
        /// <summary>
        /// Stops following and drops every pending image.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Cancelled before the lock, so a retry loop or encode waiting on the token stops
                // even while this thread waits for the gate.
                this.stop.Cancel();
            }
            catch( ObjectDisposedException )
            {
                // already cancelled and disposed; the follower is gone either way
            }

            lock( this.gate )
            {
                this.sweep?.Dispose();
                this.sweep = null;
                // Releases the image data held by frames never announced.
                this.pending.Clear();

                // Without a subscription there are no handlers to remove.
                if( !this.subscribed )
                {
                    return;
                }

                this.subscribed = false;
                try
                {
                    this.mediator.BeforeImageSaved -= this.OnBeforeImageSaved;
                    this.mediator.ImageSaved -= this.OnImageSaved;
                }
                catch( Exception )
                {
                    // handlers already removed or mediator torn down
                }
            }
        }

        internal sealed class Pending
        {
            public IImageData Data   { get; set; }
            public string     Target { get; set; }
            public DateTime   At     { get; set; }
        }
    }
}
