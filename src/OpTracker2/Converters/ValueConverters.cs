/*
 * Xamarin.Forms value converters for one-way bindings: each turns a bound value into text, a
 * colour, an icon name or a flag, and every ConvertBack throws NotSupportedException. Several read
 * a threshold or suffix from the ConverterParameter string, and AlarmConverter reads the length
 * unit from the current settings.
 */
using System;
using System.Globalization;
using Beldalor.Utils;
using Esri.ArcGISRuntime.Geometry;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using Xamarin.Forms;

namespace OpTracker2.Converters
{
    /// <summary>
    /// Cases a text by the parameter: "U" upper, "L" lower, "T" title case.
    /// </summary>
    public class StringCaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string ?? "";
            // A null or unknown parameter returns the text unchanged; a non-string value becomes
            // an empty string.
            switch (parameter as string)
            {
                case "U": return text.ToUpper(culture);
                case "L": return text.ToLower(culture);
                // Lowering first matters because ToTitleCase leaves all-capital words alone:
                // "NORTH BLOCK" becomes "North Block" only after ToLower.
                case "T": return culture.TextInfo.ToTitleCase(text.ToLower(culture));
                default: return text;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class UnsyncedCountToIconConverter : IValueConverter
    {
        /// <summary>
        /// The bound value must be a boxed int; any positive unsynced count picks the upload icon.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (int)value > 0 ? "cloud-upload" : "cloud-done";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class UnsyncedCountToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (int)value > 0 ? Color.Orange : Color.LimeGreen;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class IsGreaterThanConverter : IValueConverter
    {
        /// <summary>
        /// The parameter is parsed with the invariant culture, so "0.5" works whatever the device
        /// language; a value of 3 with "2" gives true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToDouble(value) > double.Parse((string)parameter, CultureInfo.InvariantCulture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class IsLessThanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToDouble(value) < double.Parse((string)parameter, CultureInfo.InvariantCulture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// A distance in metres as metres and feet; the parameter (for example "/s") follows each unit.
    /// </summary>
    public class MetersToMetersAndFeetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double meters = System.Convert.ToDouble(value);
            // For 10 and "/s" this gives "10.0 m/s (32.8 ft/s)"; with no parameter the suffix is
            // empty.
            return $"{meters:0.0} m{parameter} ({LinearUnits.Feet.ConvertFrom(LinearUnits.Meters, meters):0.0} ft{parameter})";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class StringNullEmptyBoolConverter : IValueConverter
    {
        /// <summary>
        /// Any non-string value counts as empty and gives false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Puts a KPI's name and value on two lines for the operators' tiles.
    /// </summary>
    public class StringReplaceConverter : IValueConverter
    {
        /// <summary>
        /// "Utilization: 85%" becomes two lines; a null or non-string value stays null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string)?.Replace(": ", Environment.NewLine);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// The warning text for the alarm buffer, in the user's length unit.
    /// </summary>
    public class AlarmConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unit is read from the settings on each conversion, so a unit change shows once
            // the binding re-evaluates.
            string unit = AppModel.Instance.Settings.MeasureLength_Unit;
            // Example: a 50 m buffer with the unit "Feet" gives 164.04, printed as 164 ft; an
            // unknown unit falls back to metres.
            double distance = UnitUtility.GetLinearUnit(unit).ConvertFrom(LinearUnits.Meters, System.Convert.ToDouble(value));
            return $"{AppResources.YouAreWithIn} {distance:0} {UnitUtility.GetUnitSymbol(unit)} {AppResources.OfTheBlockBoundary}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class StringLongerThanConverter : IValueConverter
    {
        /// <summary>
        /// The parameter must be an integer string; "20" gives true for a 21-character text, and
        /// any non-string value gives false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is string text && text.Length > int.Parse((string)parameter);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
