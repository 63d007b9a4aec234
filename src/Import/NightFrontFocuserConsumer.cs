using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyFocuser;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Records autofocus runs into NightFront's filter-offsets file. It follows the focuser
    /// connecting and disconnecting as sessions, remembers where the focuser was when a run
    /// began, and when a run ends it records where that run converged (the position, the
    /// filter it measured, and the temperature). A matching NINA autofocus report, once
    /// written, is added to the recorded run.
    /// </summary>
    public class NightFrontFocuserConsumer : IFocuserConsumer {
        /// <summary>
        /// A single autofocus run takes minutes; past this gap a captured position can
        /// only be ambient drift, not the move the run begins with, so the snapshot is
        /// discarded rather than recorded.
        /// </summary>
        internal static readonly TimeSpan MaxRunDuration = TimeSpan.FromMinutes(30);

        /// <summary>
        /// How long the annotation may retry before it gives up, as delays after the run was
        /// recorded — NINA writes its autofocus report a little <i>after</i> the run ends.
        /// A test substitutes zeroes rather than sleeping through the ladder.
        /// </summary>
        internal static readonly IReadOnlyList<TimeSpan> DefaultAnnotationDelays = new[] {
            TimeSpan.Zero, TimeSpan.FromSeconds( 2 ), TimeSpan.FromSeconds( 10 ), TimeSpan.FromSeconds( 30 ),
        };

        private readonly IFocuserMediator focuserMediator;
        private readonly IProfileService profileService;
        private readonly Func<string> sidecarPathProvider;
        private readonly Func<bool> enabledProvider;
        private readonly Func<DateTime> utcNow;
        private readonly Func<int?> maxIncrementProvider;
        private readonly Func<string> reportFolderProvider;
        private readonly TimeZoneInfo reportTimeZone;
        private readonly IReadOnlyList<TimeSpan> annotationDelays;
        private readonly object stateGate = new object();

        // Everything below is guarded by stateGate.
        private string profileId;
        private NightFrontFocuserSession openSession;
        private int? lastPosition;
        private int? preRunPosition;
        private string preRunSessionId;
        private DateTime preRunAtUtc;
        private bool failureLogged;
        private bool started;
        private bool disposed;
        private readonly List<Action<NightFrontFilterOffsetsDocument>> pending = new List<Action<NightFrontFilterOffsetsDocument>>();
        private Task lastAnnotation = Task.CompletedTask;
        
        private volatile bool activeRunInProgress;

        public bool ActiveRunInProgress {
            get { return activeRunInProgress; }
            set { activeRunInProgress = value; }
        }

        /// <summary>
        /// Raised once a completed run has been written into the offsets file. Never under
        /// the state gate: the handler may go back to the file.
        /// </summary>
        public event Action<NightFrontAutoFocusRun> RunRecorded;

        /// <summary>
        /// Raised for a completed autofocus that names a filter, <i>ahead of</i> the run
        /// being recorded and independent of whether capture is enabled. Never under the
        /// state gate.
        /// </summary>
        public event Action<string> AutoFocusCompleted;

        /// <param name="focuserMediator">The mediator to listen on and register with.</param>
        /// <param name="profileService">NINA's profile service; its active profile id names whose file to touch.</param>
        /// <param name="sidecarPathProvider">Where the offsets file lives — read fresh on every write, so moving the path takes effect on the next write.</param>
        /// <param name="enabledProvider">Checked fresh on every write; off means no file is created, matching the toggle.</param>
        /// <param name="utcNow">Clock, for the snapshot's expiry.</param>
        /// <param name="maxIncrementProvider">
        /// The focuser's maximum-increment limit. <c>null</c> reads it off the connected
        /// <c>IFocuser</c>.
        /// </param>
        /// <param name="annotationDelays">
        /// The backoff ladder for the report annotation, as offsets from when the run was
        /// recorded. A test passes zeroes, so the read happens once, immediately, and there
        /// is nothing to sleep through.
        /// </param>
        public NightFrontFocuserConsumer(IFocuserMediator focuserMediator, IProfileService profileService, Func<string> sidecarPathProvider, Func<bool> enabledProvider,
            Func<DateTime> utcNow = null, Func<int?> maxIncrementProvider = null, Func<string> reportFolderProvider = null,
            TimeZoneInfo reportTimeZone = null, IReadOnlyList<TimeSpan> annotationDelays = null ) {
            this.focuserMediator = focuserMediator ?? throw new ArgumentNullException( nameof( focuserMediator ) );
            this.profileService = profileService;
            this.sidecarPathProvider = sidecarPathProvider ?? ( () => null );
            this.enabledProvider = enabledProvider ?? ( () => false );
            this.utcNow = utcNow ?? ( () => DateTime.UtcNow );
            this.maxIncrementProvider = maxIncrementProvider ?? ReadMaxIncrement;
            this.reportFolderProvider = reportFolderProvider ?? NightFrontAutoFocusReports.DefaultFolder;
            this.reportTimeZone = reportTimeZone ?? TimeZoneInfo.Local;
            this.annotationDelays = annotationDelays ?? DefaultAnnotationDelays;
        }

        #region state observation for tests

        internal string OpenSessionId {
            get { lock( stateGate ) return openSession?.Id; }
        }

        internal string ProfileId {
            get { lock( stateGate ) return profileId; }
        }

        internal Task LastAnnotation {
            get { lock( stateGate ) return lastAnnotation; }
        }

        /// <summary>Records still held in memory — cleared only once the profile file accepts the write.</summary>
        internal int PendingCount {
            get { lock( stateGate ) return pending.Count; }
        }

        #endregion

        /// <summary>
        /// Registers this consumer and accounts for whatever is already connected —
        /// NINA may have connected the focuser before the consumer registered, and a
        /// consumer that waited only for <c>Connected</c> would then record nothing
        /// until the next connection.
        /// </summary>
        public void Start( ) {
            // Started and disposed are checked together under the gate so Start after Dispose, or
            // a second Start, subscribes nothing.
            lock( stateGate ) {
                if( started || disposed ) return;
                started = true;
                profileId = CurrentProfileId( );
            }

            // Subscribed before RegisterConsumer so a connection announced during registration is
            // not missed.
            focuserMediator.Connected += OnConnected;
            focuserMediator.Disconnected += OnDisconnected;
            if( profileService != null ) profileService.ProfileChanged += OnProfileChanged;
            focuserMediator.RegisterConsumer( this );
        }

        public void UpdateDeviceInfo( FocuserInfo deviceInfo ) {
            if( deviceInfo == null ) return;
            lock( stateGate ) {
                if( deviceInfo.Connected ) {
                    lastPosition = deviceInfo.Position;
                    // The session closes only when both ids are known and differ; an id that is
                    // still empty is treated as the same device rather than a swap.
                    if( openSession != null && !string.IsNullOrEmpty( deviceInfo.DeviceId ) && !string.IsNullOrEmpty( openSession.FocuserDeviceId ) && !string.Equals( deviceInfo.DeviceId, openSession.FocuserDeviceId, StringComparison.Ordinal ) ) {
                        CloseSessionLocked( "device-changed" );
                    }
                    // Also reopens immediately after a device-changed close, so the new focuser
                    // gets its own session from this same update.
                    if( openSession == null ) OpenSessionLocked( deviceInfo );
                    else {
                        // The focuser's identity can resolve a moment after the
                        // session opened; adopt it rather than sealing a session
                        // with unknown hardware the whole night.
                        openSession.FocuserName ??= deviceInfo.Name;
                        openSession.FocuserDeviceId ??= NullIfEmpty( deviceInfo.DeviceId );
                    }
                } else {
                    lastPosition = null;
                    if( openSession != null ) CloseSessionLocked( "disconnected" );
                }
                // Every device update is also a retry point for writes that failed earlier.
                FlushLocked( );
            }
        }

        /// <summary>
        /// Snapshots which session was open and where the focuser stood as a run begins.
        /// Overwritten by every run and cleared once consumed.
        /// </summary>
        public virtual void AutoFocusRunStarting( ) {
            lock( stateGate ) {
                // lastPosition is null while disconnected, so a run starting then carries no
                // pre-run position.
                preRunPosition = lastPosition;
                preRunSessionId = openSession?.Id;
                preRunAtUtc = utcNow( );
            }
        }

        public void UpdateEndAutoFocusRun( AutoFocusInfo info ) {
            // Raised before the recording attempt, and only for a named filter, so listeners hear
            // of it even when the run itself is later discarded.
            if( !string.IsNullOrWhiteSpace( info?.Filter ) ) {
                // A failing handler is logged and swallowed so it cannot stop the run from being
                // recorded.
                try { AutoFocusCompleted?.Invoke( info.Filter ); }
                catch( Exception ex ) { Logger.Warning( "NightFront filter offsets: an autofocus-completed handler failed: " + ex.Message ); }
            }

            NightFrontAutoFocusRun recorded = RecordEndAutoFocusRun( info );
            if( recorded == null ) return;
            // Raised outside stateGate; RecordEndAutoFocusRun has already released the lock before
            // this runs.
            try { RunRecorded?.Invoke( recorded ); }
            catch( Exception ex ) { Logger.Warning( "NightFront filter offsets: a recorded-run handler failed: " + ex.Message ); }
        }

        // --- run capture and the report annotation ---------------------------------------

        private NightFrontAutoFocusRun RecordEndAutoFocusRun( AutoFocusInfo info ) {
            lock( stateGate ) {
                int? snapshotPosition = preRunPosition;
                string snapshotSessionId = preRunSessionId;
                DateTime snapshotAt = preRunAtUtc;
                // The snapshot is consumed by every end-event, including ones rejected below, so a
                // later run can never reuse a position captured for an earlier one.
                ClearSnapshotLocked( );

                // When capture is off nothing is recorded here, while AutoFocusCompleted has
                // already been raised by the caller.
                if( info == null || !enabledProvider( ) ) return null;

                if( double.IsNaN( info.Position ) || double.IsInfinity( info.Position ) ) {
                    Logger.Info( $"NightFront filter offsets: ignored a completed autofocus run with no usable position ({info.Position})." );
                    return null;
                }

                // No session open yet: open one against the focuser as it stands now,
                // if it is connected.
                if( openSession == null ) {
                    // Covers a run ending before Connected or UpdateDeviceInfo opened a session,
                    // such as when the consumer registered after the focuser connected.
                    var nowInfo = SafeGetInfo( );
                    if( nowInfo?.Connected == true ) {
                        // Only filled when unknown, so a position already reported by
                        // UpdateDeviceInfo is kept.
                        if( lastPosition == null ) lastPosition = nowInfo.Position;
                        OpenSessionLocked( nowInfo );
                    }
                }
                if(openSession == null) {
                    Logger.Info( "NightFront filter offsets: a completed autofocus run arrived with no focuser session open; not recorded." );
                    FlushLocked( );
                    return null;
                }

                DateTime now = utcNow( );
                // The snapshot counts only if it was taken at or before now and within
                // MaxRunDuration; a clock that stepped backwards gives a negative gap and is
                // treated as stale, so the run is recorded without a pre-run position.
                bool snapshotFresh = snapshotPosition != null && now - snapshotAt >= TimeSpan.Zero && now - snapshotAt <= MaxRunDuration;
                // A fresh snapshot from another session means the focuser disconnected, changed
                // device or changed profile mid-run; a stale or absent snapshot skips this check.
                if( snapshotFresh && snapshotSessionId != openSession.Id ) {
                    Logger.Info( "NightFront filter offsets: discarded the " + DescribeFilter( info.Filter ) + " autofocus run — it started in a different focuser session than it ended in." );
                    FlushLocked( );
                    return null;
                }

                int? preRun = snapshotFresh ? snapshotPosition : null;
                // The end position is rounded half away from zero before comparing, so 1200.5
                // counts as 1201 and is discarded only when the run started at 1201.
                if( preRun != null && ( long )Math.Round( info.Position, MidpointRounding.AwayFromZero ) == preRun.Value ) {
                    Logger.Info( $"NightFront filter offsets: discarded the {DescribeFilter( info.Filter )} autofocus run — it ended exactly at its starting position {preRun.Value}, so it measured nothing." );
                    FlushLocked( );
                    return null;
                }

                var run = new NightFrontAutoFocusRun {
                    SessionId = openSession.Id,
                    Filter = info.Filter,
                    Position = info.Position,
                    TemperatureC = ( double.IsNaN( info.Temperature ) || double.IsInfinity( info.Temperature ) ) ? null : ( double? )info.Temperature,
                    TimestampUtc = ToUtc( info.Timestamp, now ),
                    PreRunPosition = preRun,
                    Source = activeRunInProgress ? "active" : "passive",
                };

                // Buffered against the profile the session was opened on, rather than
                // whichever is active at flush time.
                string key = profileId;
                // The copy freezes the session as it is now; later name or device-id adoption on
                // the open session does not alter this queued record.
                var session = CopySession( openSession );
                // The run is queued before the flush, so a failed write keeps it for the next
                // retry instead of dropping it.
                pending.Add( doc => NightFrontFilterOffsetsStore.AddRun( doc, key, session, run ) );

                FlushLocked( );
                // Scheduled after the run is queued, so the annotation's own write, even if it
                // reads the file cold, follows the run it annotates.
                ScheduleAnnotationLocked( key, run );
                // A run is returned, and so raised through RunRecorded, only when this flush
                // emptied the buffer; if any write is still held, the caller sees null even though
                // the run stays queued and will be written on a later event.
                return pending.Count == 0 ? run : null;
            }
        }

        /// <summary>
        /// Queues the attempt to find NINA's autofocus report for this run. Scheduled after
        /// the run is buffered, so a write that reads the file cold still carries the run.
        /// NINA writes its report when the autofocus has <i>finished</i>, which trails the
        /// end-event by a gap that is not guaranteed — hence the ladder.
        /// </summary>
        private void ScheduleAnnotationLocked( string key, NightFrontAutoFocusRun run ) {
            // Copied out of the run so the background task needs no access to state guarded by
            // stateGate.
            string sessionId = run.SessionId;
            string filter = run.Filter;
            DateTime timestampUtc = run.TimestampUtc;
            lastAnnotation = Task.Run( async ( ) => {
                try {
                    TimeSpan waited = TimeSpan.Zero;
                    // Delays are absolute offsets from scheduling, so with the default ladder the
                    // task sleeps 0, 2, 8 and 20 seconds, reading the report at 0, 2, 10 and 30
                    // seconds. A delay no larger than the time already waited reads again without
                    // sleeping.
                    foreach( TimeSpan delay in annotationDelays ) {
                        if( delay > waited ) {
                            await Task.Delay( delay - waited ).ConfigureAwait( false );
                            waited = delay;
                        }

                        // Checked before each read so a disposed consumer stops touching the disk;
                        // it is checked again under the lock before anything is queued.
                        lock( stateGate ) { if( disposed ) return; }
                        string folder = reportFolderProvider( );
                        // A missing folder ends the retries at once, since waiting longer cannot
                        // make a report appear there.
                        if( string.IsNullOrWhiteSpace( folder ) || !Directory.Exists( folder ) ) return;
                        NightFrontAutoFocusReportSummary summary = NightFrontAutoFocusReports.TryRead( folder, timestampUtc, reportTimeZone );
                        if( summary == null || summary.IsEmpty ) continue;

                        lock( stateGate ) {
                            if( disposed ) return;
                            // The annotation joins the same buffer as runs and sessions, so it is
                            // retried through failed writes like any other record.
                            pending.Add( doc => NightFrontFilterOffsetsStore.AnnotateRun( doc, key, sessionId, filter, timestampUtc, summary ) );
                            FlushLocked( );
                        }
                        // Stops after the first non-empty report so a run is annotated at most
                        // once.
                        return;
                    }
                    Logger.Debug( $"NightFront filter offsets: no autofocus report matched the {DescribeFilter(filter)} autofocus run at {timestampUtc:o}; its star counts and V-curve fit stay empty." );
                } catch( Exception ex ) {
                    Logger.Debug( "NightFront filter offsets: could not read the autofocus report for the " + DescribeFilter( filter ) + " run: " + ex.Message );
                }
            } );
        }

        public void UpdateUserFocused( FocuserInfo info ) { }

        // --- focuser lifecycle -----------------------------------------------------------

        private Task OnConnected( object sender, EventArgs e ) {
            try {
                lock( stateGate ) {
                    // A session opened earlier by UpdateDeviceInfo or an end-event is left as it
                    // is, so repeated Connected events do not split a session.
                    if( openSession == null ) {
                        var info = SafeGetInfo( );
                        if( info != null && info.Connected ) lastPosition = info.Position;
                        // A session is opened even when GetInfo fails; its name and device id are
                        // then filled in by the next device update.
                        OpenSessionLocked( info );
                        FlushLocked( );
                    }
                }
            } catch( Exception ex ) {
                Logger.Warning( "NightFront filter offsets: could not note the focuser connecting: " + ex.Message );
            }
            return Task.CompletedTask;
        }

        private Task OnDisconnected( object sender, EventArgs e ) {
            try {
                lock( stateGate ) {
                    // Cleared before closing so a run starting after the disconnect cannot
                    // snapshot a position from the old connection.
                    lastPosition = null;
                    if( openSession != null ) { CloseSessionLocked( "disconnected" ); FlushLocked( ); }
                }
            } catch( Exception ex ) {
                Logger.Warning( "NightFront filter offsets: could not note the focuser disconnecting: " + ex.Message );
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A profile switch seals the open session, drops any pending run snapshot, and
        /// opens a new session against the new profile if the focuser is still connected.
        /// </summary>
        private void OnProfileChanged( object sender, EventArgs e ) {
            try {
                lock( stateGate ) {
                    string newProfile = CurrentProfileId( );
                    // Ids compare ordinally; a repeat notification for the same profile leaves the
                    // session untouched.
                    if( string.Equals( newProfile, profileId, StringComparison.Ordinal ) ) return;

                    if( openSession != null ) CloseSessionLocked( "profile-changed" );
                    // A run spanning the switch loses its snapshot, so it is recorded without a
                    // pre-run position.
                    ClearSnapshotLocked( );
                    profileId = newProfile;

                    // The new profile may already be connected (a profile switch does
                    // not necessarily cycle the hardware); open against it so the
                    // night's first run has somewhere to land.
                    var info = SafeGetInfo( );
                    if( info != null && info.Connected ) {
                        lastPosition = info.Position;
                        OpenSessionLocked( info );
                    }
                    FlushLocked( );
                }
            } catch( Exception ex ) {
                Logger.Warning( "NightFront filter offsets: could not follow the profile change: " + ex.Message );
            }
        }

        // --- session and file lifecycle --------------------------------------------------

        private void OpenSessionLocked( FocuserInfo info ) {
            openSession = new NightFrontFocuserSession {
                Id = Guid.NewGuid( ).ToString( "N" ),
                StartUtc = utcNow( ),
                FocuserName = info?.Name,
                FocuserDeviceId = NullIfEmpty( info?.DeviceId ),
                AutoFocusStepSize = Positive( SafeRead( CurrentStepSize ) ),
                MaxIncrement = Positive( SafeRead( maxIncrementProvider ) ),
            };

            string key = profileId;
            var session = CopySession( openSession );
            // With capture off the session is held in memory only, and no record of it is queued
            // for the file.
            if( enabledProvider( ) ) pending.Add( doc => NightFrontFilterOffsetsStore.UpsertSession( doc, key, session ) );
        }

        private void CloseSessionLocked( string reason ) {
            // Callers must check that a session is open; this dereferences openSession without a
            // null check.
            openSession.EndUtc = utcNow( );
            openSession.EndReason = reason;

            string key = profileId;
            var session = CopySession( openSession );
            // Cleared after copying so the queued record keeps the end time and reason.
            openSession = null;

            if( enabledProvider( ) ) pending.Add( doc => NightFrontFilterOffsetsStore.UpsertSession( doc, key, session ) );
        }

        private void ClearSnapshotLocked( ) {
            preRunPosition = null;
            preRunSessionId = null;
            preRunAtUtc = default( DateTime );
        }

        /// <summary>
        /// Writes every buffered change into the profile's offsets file — held in
        /// memory, and retried on the next focuser event, until the write lands;
        /// nothing recorded during a failure is lost. Called with
        /// the state gate held, so the buffer-and-clear is one unit.
        /// </summary>
        private void FlushLocked( ) {
            // An empty buffer never resolves the path or touches the file.
            if( pending.Count == 0 ) return;

            string path;
            try { path = sidecarPathProvider( ); }
            catch( Exception ex ) {
                path = null;
                LogFailureOnce( "could not resolve where to write: " + ex.Message );
            }
            if( string.IsNullOrWhiteSpace( path ) ) {
                LogFailureOnce( "no NightFront config is set (Options → NightFront config), so there is nowhere to write the filter-offsets file yet; measurements are held in memory until there is." );
                // Nothing is cleared, so everything buffered stays for the first flush that finds
                // a path.
                return;
            }

            // Every buffered change goes in one apply, in the order it was queued; the buffer is
            // cleared only if the whole apply succeeds.
            var failure = NightFrontFilterOffsetsStore.TryApply( path, pending.ToArray( ), utcNow( ) );
            if( failure == null ) {
                pending.Clear( );
                if( failureLogged ) Logger.Info( "NightFront filter offsets: " + path + " written again." );
                // Reset on success so the next spell of failure logs one new warning.
                failureLogged = false;
            } else {
                LogFailureOnce( $"could not write {path}: {NightFrontAtomicWrite.Describe( failure )}. The measurements are held in memory and retried on the next focuser event." );
            }
        }
        private void LogFailureOnce( string message ) {
            if( failureLogged ) return; // one line per spell of failure, not one per focuser event
            failureLogged = true;
            Logger.Warning( "NightFront filter offsets: " + message );
        }

        // --- helpers ---------------------------------------------------------------------

        private FocuserInfo SafeGetInfo( ) {
            // Any failure from the mediator reads as no information, which callers treat as not
            // connected.
            try { return focuserMediator.GetInfo( ); } catch { return null; }
        }

        /// <summary>
        /// The connected focuser's <c>MaxIncrement</c>, when a caller gave
        /// <see cref="NightFrontFocuserConsumer"/> no provider; null when no focuser is connected.
        /// </summary>
        private int? ReadMaxIncrement( ) {
            var focuser = focuserMediator.GetDevice( ) as IFocuser;
            if( focuser == null || !focuser.Connected ) return null;
            return focuser.MaxIncrement;
        }

        private int? CurrentStepSize( )
            => profileService?.ActiveProfile?.FocuserSettings?.AutoFocusStepSize;

        private static int? SafeRead( Func<int?> read ) {
            try { return read( ); } catch { return null; }
        }

        private static int? Positive( int? value ) {
            // Zero, negative and unreadable values all become null, so a session never stores a
            // meaningless step size or limit.
            return value is int v && v > 0 ? ( int? )v : null;
        }

        private string CurrentProfileId( ) {
            // A missing profile service or profile gives an empty id, which still compares equal
            // to itself on profile changes.
            try { return profileService?.ActiveProfile?.Id.ToString( ) ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static DateTime ToUtc( DateTime timestamp, DateTime fallbackUtc ) {
            // An unset timestamp falls back to the clock reading taken when the run ended.
            if( timestamp == default( DateTime ) ) return fallbackUtc;
            // A Local or Unspecified timestamp is treated as local time when converted.
            return timestamp.Kind == DateTimeKind.Utc ? timestamp : timestamp.ToUniversalTime( );
        }

        private static string DescribeFilter( string filter ) =>
            string.IsNullOrWhiteSpace( filter ) ? "(no filter)" : filter;

        private static string NullIfEmpty( string s )
            => string.IsNullOrEmpty( s ) ? null : s;

        /// <summary>
        /// The live values frozen into a session. Open and close hand the store a <i>copy</i>,
        /// so the session still open inside stateGate cannot rewrite a record already queued.
        /// </summary>
        private static NightFrontFocuserSession CopySession( NightFrontFocuserSession s ) {
            return new NightFrontFocuserSession {
                Id = s.Id,
                StartUtc = s.StartUtc,
                EndUtc = s.EndUtc,
                EndReason = s.EndReason,
                FocuserName = s.FocuserName,
                FocuserDeviceId = s.FocuserDeviceId,
                AutoFocusStepSize = s.AutoFocusStepSize,
                MaxIncrement = s.MaxIncrement,
            };
        }

        public void Dispose( ) {
            lock( stateGate ) {
                if( disposed ) return;
                disposed = true;
                // A consumer never started has nothing to unregister, but is still marked disposed
                // so a later Start is refused.
                if( !started ) return;
            }

            // Unregistering failures are logged so the event handlers below are still detached.
            try { focuserMediator.RemoveConsumer( this ); }
            catch( Exception ex ) { Logger.Warning( "NightFront filter offsets: could not unregister from the focuser: " + ex.Message ); }

            focuserMediator.Connected -= OnConnected;
            focuserMediator.Disconnected -= OnDisconnected;
            if( profileService != null ) profileService.ProfileChanged -= OnProfileChanged;
        }
    }

    /// <summary>
    /// Resolution and construction of types that live in assemblies NightFront does not
    /// reference: a type is found by name, and constructed through its importing
    /// constructor from the services at hand.
    /// </summary>
    internal static class NightFrontForeignTypes {
        internal static Type Resolve( string fullName, string assemblyName ) {
            try {
                // The assembly-qualified lookup is tried first; the scan below covers assemblies
                // loaded outside the default probing path.
                var found = Type.GetType( fullName + ", " + assemblyName, false );
                if( found != null ) return found;
                // A loaded assembly of the right simple name is the same type.
                foreach( var loaded in AppDomain.CurrentDomain.GetAssemblies( ) ) {
                    if( string.Equals( loaded.GetName( ).Name, assemblyName, StringComparison.Ordinal ) ) {
                        var t = loaded.GetType( fullName, false );
                        if( t != null ) return t;
                    }
                }
            } catch( Exception ) { }
            return null;
        }

        internal static object Construct( Type type, IReadOnlyDictionary<Type, object> services, out string why ) {
            why = null;
            var ctor = type.GetConstructors( ).FirstOrDefault(
                c => c.GetCustomAttributes( ).Any( a => a.GetType( ).Name == "ImportingConstructorAttribute" ) );
            if( ctor == null ) {
                why = type.Name + " has no importing constructor";
                return null;
            }
            var args = new List<object>( );
            foreach( var p in ctor.GetParameters( ) ) {
                // Parameters match on exact type only; a service registered under a base or
                // derived type is not found.
                if( !services.TryGetValue( p.ParameterType, out var value ) ) {
                    why = type.Name + " needs a " + p.ParameterType.Name + ", which NightFront's importer does not have";
                    return null;
                }
                args.Add( value );
            }
            return ctor.Invoke( args.ToArray( ) );
        }
    }
}
