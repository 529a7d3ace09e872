/*
 * Negates a bool in both binding directions; negation is its own inverse, so ConvertBack simply
 * calls Convert.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valbevel.RalraVia.Converters
{
	public class BoolToOppositeBoolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// A target type other than bool or bool? throws here, and the catch turns that, or
				// a null or non-bool value, into UnsetValue, which WPF treats as a failed
				// conversion.
				if (targetType != typeof(bool) && targetType != typeof(bool?))
				{
					throw new InvalidOperationException("Целевой объект должен быть логического типа");
				}
				return !(bool)value;
			}
			catch (Exception)
			{
				return DependencyProperty.UnsetValue;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				return this.Convert(value, targetType, parameter, culture);
			}
			catch (Exception)
			{
				return DependencyProperty.UnsetValue;
			}
		}
	}
}
