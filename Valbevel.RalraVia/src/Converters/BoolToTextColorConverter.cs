/*
 * Maps a bool to a text brush: false gives red, true gives black.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Valbevel.RalraVia.Converters
{
	public class BoolToTextColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing throws for null or non-bool input; ConvertBack is not supported.
			if (!(bool)value)
				return Brushes.Red;

			return Brushes.Black;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
