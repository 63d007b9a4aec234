/*
 * WPF binding converters for display: RA/Dec text from InputCoordinates, a placeholder for blank
 * text, a two-way fraction-to-percent scale, and nullable-bool-to-brush colouring for run status
 * and variant match. Apart from the percentage converter, each converter only converts one way,
 * and ConvertBack throws NotSupportedException.
 */
using System;
using NINA.Astrometry;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RenvaLix.NINA.Nightfront.Converters
{
    /// <summary>
    /// Converts InputCoordinates to displayable RA/Dec text.
    /// </summary>
    public class InputCoordinatesToRaDecTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other type shows as empty text rather than failing the binding.
            if (value is not InputCoordinates inputCoordinates)
            {
                return string.Empty;
            }
            var coordinates = inputCoordinates.Coordinates;
            // Ready-made Coordinates take priority, and their own RA/Dec strings are used;
            // otherwise the raw sexagesimal fields are formatted.
            if (coordinates != null)
            {
                return coordinates.RAString + " / " + coordinates.DecString;
            }
            // For example, RAHours 5, RAMinutes 3 and RASeconds 7.5 give "5h03m07.5s"; whole
            // seconds such as 7 give "07".
            var ra = $"{inputCoordinates.RAHours}h{inputCoordinates.RAMinutes:00}m{inputCoordinates.RASeconds:00.#}s";
            // The sign comes only from NegativeDec, and DecDegrees is printed as stored.
            var sign = inputCoordinates.NegativeDec ? "-" : "+";
            var dec = $"{sign}{inputCoordinates.DecDegrees}°{inputCoordinates.DecMinutes:00}'{inputCoordinates.DecSeconds:00.#}\"";
            return ra + " / " + dec;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class NightFrontBlankPlaceholderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Whitespace-only text counts as blank, just like null or a non-string value.
            if (value is string s && !string.IsNullOrWhiteSpace(s))
            {
                return s;
            }
            // The ConverterParameter is used as the placeholder, and with no parameter the result
            // is empty text.
            return parameter ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class NightFrontPercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-double values pass through unchanged, so the binding sees them as they are.
            if (value is not double d)
            {
                return value;
            }
            // A stored fraction of 0.25 is shown as 25.
            return d * 100;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double d)
            {
                return d / 100.0;
            }
            // Typed text is parsed with the binding's culture, so "25" goes back as 0.25;
            // unparseable text is returned unchanged.
            if (value is string s && double.TryParse(s, NumberStyles.Any, culture, out double parsed))
            {
                return parsed / 100.0;
            }
            return value;
        }
    }

    public class NightFrontRunStatusToBrushConverter : IValueConverter
    {
        /// <summary>
        /// The brushes are static, so every converter instance shares the same three brushes.
        /// </summary>
        private static readonly SolidColorBrush NeverRunBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));
        private static readonly SolidColorBrush SuccessBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        private static readonly SolidColorBrush FailureBrush = new SolidColorBrush(Color.FromRgb(229, 57, 53));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // True is green and false is red; null or any non-bool value gets grey.
            if (value is bool success)
            {
                return success ? SuccessBrush : FailureBrush;
            }
            return NeverRunBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class NightFrontVariantMatchToBrushConverter : IValueConverter
    {
        private static readonly SolidColorBrush NoOpinionBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));
        private static readonly SolidColorBrush MatchBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        private static readonly SolidColorBrush NoMatchBrush = new SolidColorBrush(Color.FromRgb(255, 179, 0));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Here false is amber rather than red, and a value that is not a bool gets grey.
            if (value is bool match)
            {
                return match ? MatchBrush : NoMatchBrush;
            }
            return NoOpinionBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
