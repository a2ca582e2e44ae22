/*
 * Multi-binding converter that adds up the bound numeric values as a double, so an int 2 and a
 * double 1.5 give 3.5.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace rallezo.Converters;

public class AddConverter : IMultiValueConverter
{
	public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		double sum = 0;
		//try all types for conversion
		foreach(var value in values)
		{
			// Values of any other type, null included, are skipped and do not cause an error.
			if(value is double d)
				sum += d;
			else if(value is int i)
				sum += i;
			else if(value is float f)
				sum += f;
			else if(value is long l)
				sum += l;
		}

		return sum;
	}

	public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException("Cannot convert back");
}
