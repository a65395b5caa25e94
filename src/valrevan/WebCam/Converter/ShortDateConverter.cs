/*
 * Binding converter that shows a DateTime as the current thread culture's short date and ignores
 * the culture argument; any other value passes through unchanged, and converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace valrevan.WebCam.Converter
{
	internal class ShortDateConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is DateTime)
				return ((DateTime)value).ToShortDateString();

			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
