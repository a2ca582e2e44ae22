/*
 * Multi-binding converter that returns whether the first of two bound int values is less than or
 * equal to the second.
 */
using System;
using System.Collections.Generic;
using Avalonia.Data.Converters;
using System.Globalization;

namespace rallezo.Converter;

public class IsSmallerOrEqualConverter : IMultiValueConverter
{
	public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		if (values.Count != 2)
			throw new ArgumentException("Expected exactly two numbers");

		int? first = values[0] as int?;
		int? second = values[1] as int?;

		// If either value is not an int, it is null here, and the lifted comparison returns false.
		return first <= second;
	}
}
