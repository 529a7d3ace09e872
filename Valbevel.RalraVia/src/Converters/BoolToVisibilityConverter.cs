/*
 * Converts true to Visible and false to Hidden; Hidden keeps the element's layout space, unlike
 * Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valbevel.RalraVia.Converters
{
	public class BoolToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// Null or non-bool input fails the cast and yields UnsetValue.
				return (bool)value ? Visibility.Visible : Visibility.Hidden;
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
				// Only Visible maps back to true; both Hidden and Collapsed give false.
				return (Visibility)value == Visibility.Visible;
			}
			catch (Exception)
			{
				return DependencyProperty.UnsetValue;
			}
		}
	}
}
