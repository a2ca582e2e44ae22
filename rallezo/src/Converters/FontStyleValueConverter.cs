/*
 * Does the same conversion as EnumValueConverter, but fixed to Domain.Entities.FontStyle: styles
 * become display strings with underscores shown as spaces and are parsed back, and Strings lists
 * every style.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace rallezo.Converters;

public class FontStyleValueConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if(value is Domain.Entities.FontStyle enumValue)
		{
			return GetString(enumValue);
		}

		return null;
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if(value is string stringValue)
		{
			// Spaces go back to underscores before parsing, so "A B" becomes member A_B, and an
			// unknown name makes Enum.Parse throw.
			return Enum.Parse(typeof(Domain.Entities.FontStyle), stringValue.Replace(" ", "_"));
		}

		return null;
	}

	/// <summary>
	/// Recomputed on every read.
	/// </summary>
	public string[] Strings { get => GetStrings(); }

	public static string GetString(Domain.Entities.FontStyle fontStyle)
	{
		return fontStyle.ToString().Replace("_", " ");
	}

	/// <summary>
	/// Reads the DescriptionAttribute text of the member named by the style's ToString.
	/// </summary>
	public static string GetDescription(Domain.Entities.FontStyle fontStyle)
	{
		return fontStyle.GetType()
			.GetMember(fontStyle.ToString())[0]
			.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()
			.Description;
	}

	public static string[] GetStrings()
	{
		List<string> fontStrings = [];
		// The order follows Enum.GetValues, which sorts members by their underlying value.
		foreach(Domain.Entities.FontStyle style in Enum.GetValues(typeof(Domain.Entities.FontStyle)))
		{
			fontStrings.Add(GetString(style));
		}

		return fontStrings.ToArray();
	}
}
