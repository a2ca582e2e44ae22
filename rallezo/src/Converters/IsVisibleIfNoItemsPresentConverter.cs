/*
 * Multi-binding visibility test that is true only when the first value is true and the second is
 * an int equal to zero.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace rallezo.Converters;

public class IsVisibleIfNoItemsPresentConverter : IMultiValueConverter
{
	public object? Convert(IList<object?>? values, Type targetType, object? parameter, CultureInfo culture)
	{
		if (values == null || values.Count != 2)
		{
			return false;
		}

		// A null first value counts as not authorized.
		bool isAuthorized = (bool?)values[0] ?? false;

		if (values[1] is not int cartItemsCount)
		{
			return false;
		}

		return isAuthorized && cartItemsCount == 0;
	}
}
