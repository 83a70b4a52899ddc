/*
 * Converts a bound Guid value to its string form for display, one way only.
 */
using System;
using Xamarin.Forms;

namespace BlueTooth1
{
	public class GuidConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// A null or non-Guid value fails the unboxing cast.
			return ((Guid)value).ToString();
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException("GuidConverter is one-way");
		}
	}
}
