/*
 * Bind-time converter that shows a placeholder label when a device name is null, empty or
 * whitespace.
 */
using System;
using Xamarin.Forms;

namespace BlueTooth1
{
	public class EmptyStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// A null value casts to null and gets the placeholder; a value that is not a string
			// throws InvalidCastException.
			var result = (string)value;

			if (!string.IsNullOrWhiteSpace(result))
				return result;
            else
                return "<un-named device>";
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Throwing here limits this converter to one-way bindings.
			throw new NotImplementedException("EmptyStringConverter is one-way");
		}
	}
}
