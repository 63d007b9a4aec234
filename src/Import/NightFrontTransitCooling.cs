using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NINA.Equipment.Interfaces.Mediator;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The rules of a transit's cooling: what the camera's setpoint was before the transit's cool
    /// (the value to put back after the window), how long the sensor is given to reach the darks' set
    /// point, and the wait for it. NINA's camera status can lag a setpoint NightFront just set, so
    /// each such command is noted per camera and a lagging status is read through the note.
    /// </summary>
    public static class NightFrontTransitCooling {
        /// <summary>Two setpoints this close (°C) are the same setpoint.</summary>
        public const double SetpointTolerance = 0.05;

        /// <summary>A sensor this close (°C) to the darks' set point is at it.</summary>
        public const double SensorTolerance = 0.5;

        /// <summary>The cool-down budget when the plan states none.</summary>
        public static readonly TimeSpan DefaultCoolingBudget = TimeSpan.FromMinutes(10);

        /// <summary>How often the sensor is read while waiting for it.</summary>
        public static readonly TimeSpan SensorPollInterval = TimeSpan.FromSeconds(5);

        /// <summary>A note is trusted for this many of NINA's device polls.</summary>
        private const int NotePolls = 3;

        /// <summary>NINA's device polling interval when the profile states none.</summary>
        private const double DefaultPollingSeconds = 2;

        /// <summary>A setpoint reading and where it came from.</summary>
        public readonly record struct SetpointReading(bool CoolerOn, double SetPoint, string Source);

        /// <summary>
        /// What a transit's first cool decided: the camera already at the darks' set point, or the
        /// setpoint to put back after the window, or why nothing is put back.
        /// </summary>
        public sealed class Decision {
            public bool AlreadyThere { get; set; }
            public double? RestoreTo { get; set; }
            public string NoRestoreReason { get; set; }
        }

        private sealed record Note(double SetPoint, DateTime AtUtc, double StaleStatus);

        private static readonly ConditionalWeakTable<ICameraMediator, Note> Notes = new ConditionalWeakTable<ICameraMediator, Note>();

        /// <summary>
        /// Notes that NightFront set <paramref name="camera"/> to <paramref name="setPoint"/> at
        /// <paramref name="nowUtc"/>, while the camera status still read <paramref name="staleStatus"/>
        /// (NaN when it could not be read).
        /// </summary>
        public static void NoteSetpoint(ICameraMediator camera, double setPoint, DateTime nowUtc, double staleStatus) {
            if (camera is null) {
                return;
            }
            Notes.AddOrUpdate(camera, new Note(setPoint, NightFrontUtc.AsUtc(nowUtc), staleStatus));
        }

        /// <summary>How long a note outlives the command: a few of NINA's device polls.</summary>
        public static TimeSpan SetpointNoteLifetime(double? devicePollingIntervalSeconds) =>
            TimeSpan.FromSeconds(NotePolls * (devicePollingIntervalSeconds is double s && double.IsFinite(s) && s > 0 ? s : DefaultPollingSeconds));

        /// <summary>
        /// The reading to trust over the camera status: the driver's own when there is one; otherwise
        /// the setpoint noted within <paramref name="lifetime"/> while the status still shows a value
        /// from before it (the status read as the command was given, or the cool's own target). Null
        /// leaves the camera status to decide.
        /// </summary>
        public static SetpointReading? Resolve(SetpointReading? driver, SetpointReading status, ICameraMediator camera,
            DateTime nowUtc, TimeSpan lifetime, double? coolTarget) {
            if (driver is SetpointReading direct) {
                return direct;
            }
            if (camera is null || !Notes.TryGetValue(camera, out var note) || NightFrontUtc.AsUtc(nowUtc) - note.AtUtc >= lifetime) {
                return null;
            }
            var lagging = !Same(status.SetPoint, note.SetPoint)
                          && (Same(status.SetPoint, note.StaleStatus) || coolTarget is double target && Same(status.SetPoint, target));
            return lagging
                ? new SetpointReading(true, note.SetPoint, $"the setpoint NightFront set at {note.AtUtc:HH:mm:ss} UTC")
                : null;
        }

        private static bool Same(double a, double b) => Math.Abs(a - b) < SetpointTolerance;

        /// <summary>
        /// Decides what the setpoint goes back to after the window, from the cooler as read before the
        /// cool: a cooler on at a readable setpoint is put back to it, unless it is already at the
        /// darks' set point; an unknown or switched-off cooler is not put back.
        /// </summary>
        public static Decision Decide(bool? coolerOn, double setPoint, double target) {
            if (coolerOn == true && double.IsFinite(setPoint)) {
                return Same(setPoint, target)
                    ? new Decision { AlreadyThere = true }
                    : new Decision { RestoreTo = setPoint };
            }
            return new Decision {
                NoRestoreReason = coolerOn == false
                    ? "its cooler was off before the cool, and a setpoint restore cannot switch it off, so nothing is restored after the window"
                    : "its setpoint could not be read before the cool, so nothing is restored after the window",
            };
        }

        /// <summary>A temperature as the messages show it, e.g. -10 or -12.5.</summary>
        public static string Format(double celsius) => celsius.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>Why a transit is left out on a camera that cannot set its temperature.</summary>
        public static string CannotCoolReason(double target) =>
            $"the camera cannot set its temperature, so it cannot be cooled to the dark set's {Format(target)} °C";

        /// <summary>The plan's cool-down budget, or the default when it states none.</summary>
        public static TimeSpan CoolingBudget(int? seconds) =>
            seconds is int s && s >= 0 ? TimeSpan.FromSeconds(s) : DefaultCoolingBudget;

        /// <summary>
        /// When the sensor must be at the darks' set point: the budget after the transit's cool started,
        /// or after the setup's end when no cool started; null when neither is known.
        /// </summary>
        public static DateTime? SettleDeadline(DateTime? settleAnchorUtc, TimeSpan budget, DateTime? setupEndsUtc) =>
            (settleAnchorUtc ?? setupEndsUtc) is DateTime from ? NightFrontUtc.AsUtc(from) + budget : null;

        /// <summary>
        /// Waits until the sensor reads the darks' set point, reading it every
        /// <see cref="SensorPollInterval"/> until <paramref name="deadlineUtc"/>; without a deadline it
        /// is read once. Returns null when the sensor got there, else the reason the window is skipped.
        /// </summary>
        public static async Task<string> AwaitSensorAsync(Func<double?> readSensor, double setPoint, DateTime? deadlineUtc,
            Func<DateTime> utcNow, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken token) {
            while (true) {
                token.ThrowIfCancellationRequested();
                var sensor = readSensor();
                if (sensor is double reading && Math.Abs(reading - setPoint) <= SensorTolerance) {
                    return null;
                }
                var now = NightFrontUtc.AsUtc(utcNow());
                if (deadlineUtc is not DateTime deadline || now >= NightFrontUtc.AsUtc(deadline)) {
                    var by = deadlineUtc is DateTime d ? $" by the cooling deadline ({NightFrontUtc.AsUtc(d):HH:mm} UTC)" : "";
                    return sensor is double at
                        ? $"the camera's sensor was at {Format(at)} °C{by}, not at the dark set's {Format(setPoint)} °C"
                        : $"the camera's sensor temperature could not be read{by}, so it is not known to be at the dark set's {Format(setPoint)} °C";
                }
                var left = NightFrontUtc.AsUtc(deadline) - now;
                await delay(left < SensorPollInterval ? left : SensorPollInterval, token);
            }
        }
    }
}
