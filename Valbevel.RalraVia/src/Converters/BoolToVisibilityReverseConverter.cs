/*
 * Inverse of the visibility mapping: true hides the element (Hidden, space kept), false shows it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valbevel.RalraVia.Converters
{
	public class BoolToVisibilityReverseConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				return (bool)value ? Visibility.Hidden : Visibility.Visible;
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
				// Any value other than Visible, including Collapsed, maps back to true; a
				// non-Visibility value yields UnsetValue.
				return (Visibility)value != Visibility.Visible;
			}
			catch (Exception)
			{
				return DependencyProperty.UnsetValue;
			}
		}
	}
}
