using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace rallezo.Converters;

/// <summary>
/// A very simple converter that will act as a linear function:
/// y = ax + b
///
/// Mainly used to convert a value to be higher a lower amount.
/// For example when convert a rating from 0-5 to 0-10.
///
/// In XAML a value could be:
///
/// "2s1"
///
/// By surrounding an "s" with numbers on both sides. The first number will become "a" in our function, and the second number will be "b".
///
/// </summary>
public class LinearValueConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not double d)
			return new BindingNotification(new ArgumentException("Argument not valid", nameof(value)), BindingErrorType.Error);
		if (parameter is not string parameterString)
			return new BindingNotification(new ArgumentException("Argument not valid", nameof(parameter)), BindingErrorType.Error);

		// Exactly one 's' is required; "2s" or "s1" still splits in two, and the empty side falls
		// back.
		var functionParameters = parameterString.Split('s');
		if(functionParameters.Length != 2)
		{
			return new BindingNotification(new ArgumentException(), BindingErrorType.Error);
		}

		// Parsed with the current culture; an empty or unreadable a defaults to 1, b to 0, so "s"
		// is identity.
		var a = double.TryParse(functionParameters[0], out double x) ? x : 1;
		var b = double.TryParse(functionParameters[1], out double yI) ? yI : 0;

		// With "2s1", an input of 3 gives 7.
		return a * d + b;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
