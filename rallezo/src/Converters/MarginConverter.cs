/*
 * Builds a Thickness from bound numbers, reading the count the way XAML margins do: one value for
 * all sides, two for horizontal and vertical, four for left, top, right and bottom.
 */
using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace rallezo.Converters;

public class MarginConverter : IMultiValueConverter
{
	public object Convert(IList<object?>? values, Type targetType, object? parameter, CultureInfo culture)
	{
		if (values == null || values.Count == 0)
		{
			return new Thickness(0);
		}

		// Convert all values to int (safe-access)
		var intValues = values
			.Select(v => v switch
			{
				int i => i,
				float f => (int)f,
				double d => (int)d,
				_ => 0
			})
			.ToArray();

		// Floats and doubles were truncated toward zero, so 2.9 became 2, and other values became
		// 0; three values, or more than four, give a zero margin.
		switch (intValues.Length)
		{
			case 4:
				int left = intValues[0];
				int top = intValues[1];
				int right = intValues[2];
				int bottom = intValues[3];
				return new Thickness(left, top, right, bottom);
			case 2:
				int horizontal = intValues[0];
				int vertical = intValues[1];
				return new Thickness(horizontal, vertical);
			case 1:
				return new Thickness(intValues[0]);
			default:
				return new Thickness(0);
		}
	}
}
