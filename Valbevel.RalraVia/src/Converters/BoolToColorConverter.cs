/*
 * Maps a bool to a brush for binding: false gives red, true gives transparent, so only the false
 * case is highlighted.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Valbevel.RalraVia.Converters
{
	public class BoolToColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing throws for null or non-bool input; ConvertBack is not supported.
			if (!(bool)value)
				return Brushes.Red;

			return Brushes.Transparent;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
