/*
 * Converts between values of any enum and display strings in which underscores appear as spaces,
 * and Strings supplies the display string of every member.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace rallezo.Converters;

public class EnumValueConverter<T> : IValueConverter where T : Enum
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if(value is T enumValue)
		{
			return GetString(enumValue);
		}

		return null;
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if(value is string stringValue)
		{
			// Reverses GetString by turning spaces back into underscores, so "A B" parses as
			// member A_B, and a name that matches no member makes Enum.Parse throw.
			return Enum.Parse(typeof(T), stringValue.Replace(" ", "_"));
		}

		return null;
	}

	/// <summary>
	/// Rebuilt through GetStrings on every read.
	/// </summary>
	public string[] Strings { get => GetStrings(); }

	public static string GetString(T pages)
	{
		return pages.ToString().Replace("_", " ");
	}

	/// <summary>
	/// Returns the text of the DescriptionAttribute on the member whose name matches the value.
	/// </summary>
	public static string GetDescription(T pages)
	{
		return pages.GetType()
			.GetMember(pages.ToString())[0]
			.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()
			.Description;
	}

	public static string[] GetStrings()
	{
		List<string> strings = new List<string>();
		// Enum.GetValues returns members sorted by their underlying value, which sets the order of
		// the list.
		foreach(T page in Enum.GetValues(typeof(T)))
		{
			strings.Add(GetString(page));
		}

		return strings.ToArray();
	}
}
