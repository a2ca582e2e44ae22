/*
 * Applies a margin taken from the converter parameter only while the bound value is true, and
 * otherwise, or for a non-string parameter, gives a zero margin.
 */
using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace rallezo.Converters;

public class ConditionalMarginConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is null || value is not bool a || !a || parameter is not string parameterString)
			return new Thickness(0);

		// The parameter uses the 1, 2 or 4 part forms of a XAML Thickness, separated by '|', so
		// "4|8" gives left and right 4 and top and bottom 8.
		var thicknesses = parameterString.Split('|');
		switch (thicknesses.Length)
		{
			case 4:
				// Any part that is not an integer counts as 0, so "4|x|4|4" gives a top of 0.
				var left = int.TryParse(thicknesses[0], out int l) ? l : 0;
				var top = int.TryParse(thicknesses[1], out int t) ? t : 0;
				var right = int.TryParse(thicknesses[2], out int r) ? r : 0;
				var bottom = int.TryParse(thicknesses[3], out int b) ? b : 0;
				return new Thickness(left, top, right, bottom);
			case 2:
				var h = int.TryParse(thicknesses[0], out int horizontal) ? horizontal : 0;
				var v = int.TryParse(thicknesses[1], out int vertical) ? vertical : 0;
				return new Thickness(h, v);
			case 1:
				return new Thickness(int.TryParse(thicknesses[0], out int all) ? all : 0);
			// Three parts, or more than four, give a zero margin.
			default:
				return new Thickness(0);
		}
	}
	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
