/*
 * Maps a bool to a font weight: true gives bold, false gives normal.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valbevel.RalraVia.Converters
{
	internal class BoolToFontWeightConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Anything but a boxed bool, including null, throws InvalidOperationException with the
			// Russian message rather than returning a fallback value.
			if (value is bool state)
			{
				return state ? FontWeights.Bold : FontWeights.Normal;
			}
			else
			{
				throw new InvalidOperationException("Целевой объект должен быть логического типа");
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
