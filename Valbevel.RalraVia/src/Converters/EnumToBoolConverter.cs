/*
 * Binds an enum value to a bool, such as a radio button that is checked for one member.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valbevel.RalraVia.Converters
{
	public class EnumToBoolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// The parameter must be the enum value itself: a boxed enum never equals a string,
				// so a string parameter always gives false.
				return value.Equals(parameter);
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
				// Unchecking returns Binding.DoNothing, so the source keeps its value; checking
				// writes the parameter back.
				return value.Equals(false) ? Binding.DoNothing : parameter;
			}
			catch (Exception)
			{
				return DependencyProperty.UnsetValue;
			}
		}
	}
}
