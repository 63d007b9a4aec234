using System;
using System.Globalization;
using System.Windows.Data;

namespace RenvaLix.NINA.Nightfront.Converters {

    /// <summary>
    /// Joins a target's start and end times into one "start – end" line, each time written as
    /// "h:mm tt". An end that is not a time shows a dash instead.
    /// </summary>
    public class TargetTimeWindowConverter : IMultiValueConverter {

        /// <summary>
        /// Missing values or values that are not DateTime (such as DependencyProperty.UnsetValue
        /// while a binding resolves) show "—" on that side instead of throwing.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var start = values.Length > 0 && values[0] is DateTime s ? s.ToString("h:mm tt", culture) : "—";
            var end = values.Length > 1 && values[1] is DateTime e ? e.ToString("h:mm tt", culture) : "—";
            return start + " – " + end;
        }

        /// <summary>
        /// The window is display-only, so the binding must stay one-way.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
