/*
 * Display converter that prefixes a bound signal-strength value with a label, one way only.
 */
using System;
using Xamarin.Forms;

namespace BlueTooth1
{
    public class RSSIConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Concatenation turns any value into text, so -67 gives "RSSI : -67" and null gives
            // "RSSI : ". The result always contains the prefix.
            var result = "RSSI : "+ value;

            if (!string.IsNullOrWhiteSpace(result))
                return result;
            else
                return "<No RSSI>";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
