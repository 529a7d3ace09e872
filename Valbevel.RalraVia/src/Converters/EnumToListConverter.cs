/*
 * Turns an enum type into a dictionary from each member to its GetDescription text, for use as a
 * list source.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Converters
{
	public class EnumToListConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// The enum type comes from the parameter when it is a Type, otherwise from the
				// bound value's runtime type; with a null value and no Type parameter the failure
				// yields UnsetValue.
				return Enum.GetValues(parameter as Type ?? value.GetType()).Cast<object>().ToDictionary(val => (Enum)val, val => ((Enum)val).GetDescription());
			}
			catch (Exception)
			{
				return DependencyProperty.UnsetValue;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
