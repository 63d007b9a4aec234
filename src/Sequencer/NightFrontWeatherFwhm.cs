using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NINA.Equipment.Interfaces.Mediator;

namespace RenvaLix.NINA.Nightfront.Sequencer {

    /// <summary>
    /// Reads whatever FWHM the configured weather device publishes through NINA's weather mediator,
    /// without Nightfront holding a hard dependency on any particular plugin. It looks for readable,
    /// FWHM-named public properties on the runtime type of the weather info object.
    /// </summary>
    public static class NightFrontWeatherFwhm {

        /// <summary>
        /// The connected weather device's seeing estimate, in arcseconds, or null when there is no
        /// weather device, it is disconnected, or it has no positive numeric FWHM to publish.
        /// </summary>
        public static double? Read(IWeatherDataMediator? weatherDataMediator) {
            var info = weatherDataMediator?.GetInfo();
            // A disconnected device yields null even if its info still carries a number.
            if (info == null || !info.Connected) {
                return null;
            }

            return ReadFrom(info);
        }

        /// <summary>
        /// The first FWHM-named property, in name order, that yields a real, positive number.
        /// Properties that throw when read are skipped.
        /// </summary>
        internal static double? ReadFrom(object? info) {
            if (info == null) {
                return null;
            }

            foreach (var property in FwhmPropertiesOf(info.GetType())) {
                double? candidate;
                try {
                    // Any exception from the getter skips this property rather than failing the
                    // whole read.
                    candidate = ToDouble(property.GetValue(info));
                } catch (Exception) {
                    // A declared property that refuses to compute (driver-side validation).
                    continue;
                }

                // The first usable value wins, and later properties are never read.
                if (candidate != null) {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Whether a property name contains "FWHM", ignoring case.
        /// </summary>
        internal static bool NameLooksLikeFwhm(string? propertyName) {
            return !string.IsNullOrEmpty(propertyName)
                && propertyName!.IndexOf("FWHM", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> FwhmProperties =
            new ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// The readable, non-indexed, FWHM-named public properties of a type, shortest name first.
        /// Cached per type.
        /// </summary>
        private static PropertyInfo[] FwhmPropertiesOf(Type type) {
            // Reflection returns properties in no guaranteed order, so they are sorted: "Fwhm" (4
            // characters) is tried before "SkyFwhm" (7), and equal lengths fall back to ordinal
            // name order so the result stays stable.
            return FwhmProperties.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                                       .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                                                       .Where(p => NameLooksLikeFwhm(p.Name))
                                                       .OrderBy(p => p.Name.Length)
                                                       .ThenBy(p => p.Name, StringComparer.Ordinal)
                                                       .ToArray());
        }

        private static double? ToDouble(object? raw) {
            if (raw == null) {
                return null;
            }

            double value;
            switch (raw) {
                case double d:
                    value = d;
                    break;
                case float f:
                    value = f;
                    break;
                case decimal m:
                    value = (double)m;
                    break;
                case int i:
                    value = i;
                    break;
                case long l:
                    value = l;
                    break;
                // Pattern matching does not convert, so a boxed short, a string or any other type
                // yields null.
                default:
                    return null;
            }

            // Zero, negative, NaN and infinite values all count as no reading, so the next
            // candidate property is tried.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) {
                return null;
            }

            return value;
        }

        /// <summary>
        /// The names of the FWHM-looking properties on the info's type. Empty when the info is null.
        /// </summary>
        internal static IReadOnlyList<string> CandidateNames(object? info) {
            if (info == null) {
                return Array.Empty<string>();
            }

            return FwhmPropertiesOf(info.GetType()).Select(p => p.Name).ToArray();
        }

        /// <summary>
        /// Seeing for the UI, e.g. "2.80&quot;", formatted with the invariant culture.
        /// </summary>
        internal static string Format(double arcsec) {
            // For example, 2.806 becomes "2.81\"" with a decimal point whatever the UI culture.
            return arcsec.ToString("0.00", CultureInfo.InvariantCulture) + "\"";
        }
    }
}
