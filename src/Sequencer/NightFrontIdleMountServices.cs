using System;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using RenvaLix.NINA.Nightfront.Properties;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Injectable snapshots of live gear for the idle-mount hook.
    /// </summary>
    internal sealed class NightFrontIdleMountServices
    {
        public ITelescopeMediator? Telescope { get; set; }

        public IGuiderMediator? Guider { get; set; }

        /// <summary>Whether a connected safety monitor reports safe; null when none is connected or it cannot be read.</summary>
        public Func<bool?> IsSafe { get; set; } = () => null;

        public Func<string> Mode { get; set; } = () => Settings.Default.IdleMountMode;

        public Func<int> MinimumMinutes { get; set; } = () => Settings.Default.IdleMountMinimumMinutes;

        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        public string ModeNow()
        {
            try
            {
                return NightFrontIdleMountMode.Canonicalize(Mode());
            }
            catch (Exception)
            {
                return NightFrontIdleMountMode.KeepTracking;
            }
        }

        public TimeSpan MinimumNow()
        {
            int minutes;
            try
            {
                minutes = MinimumMinutes();
            }
            catch (Exception)
            {
                // If the setting cannot be read, the default is used, and it is still clamped.
                minutes = NightFrontIdleMountMode.DefaultMinimumMinutes;
            }

            return TimeSpan.FromMinutes(NightFrontIdleMountMode.ClampMinutes(minutes));
        }

        /// <summary>True only when the monitor reports unsafe; a missing or failing monitor is not unsafe.</summary>
        public bool Unsafe()
        {
            try
            {
                bool? safe = IsSafe();
                // A null reading means unknown, and unknown is not treated as unsafe.
                return safe == false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The live gear; the safety monitor is read fresh on every call rather than cached.</summary>
        public static NightFrontIdleMountServices ForProduction(ITelescopeMediator? telescope, IGuiderMediator? guider, ISafetyMonitorMediator safety) => new NightFrontIdleMountServices
        {
            Telescope = telescope,
            Guider = guider,
            IsSafe = () =>
            {
                try
                {
                    var info = safety?.GetInfo();
                    // A monitor that is disconnected or missing gives null, so it can never report
                    // unsafe.
                    return info?.Connected != true ? null : info.IsSafe;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        };
    }
}
