/*
 * Picks the mouse cursor for a canvas object: the cursor named by the converter parameter while
 * the bound bool is true, otherwise the default cursor.
 */
using Avalonia.Data.Converters;
using Avalonia.Input;
using System;
using System.Globalization;

namespace rallezo.Converters;

public class CanvasObjectSelectionCursorConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// A non-bool value, a missing parameter or an unparsable cursor name all fall back to
		// Cursor.Default.
		if (value is bool isMouseOverSelection &&
			parameter is string parameterString &&
			TryParseCursor(parameterString, out Cursor cursor))
		{
			if (isMouseOverSelection)
			{
				return cursor;
			}
			else
			{
				return Cursor.Default;
			}
		}
		else
		{
			return Cursor.Default;
		}
	}

	/// <summary>
	/// Wraps Cursor.Parse so that an unknown name yields Cursor.Default and false instead of an
	/// exception.
	/// </summary>
	private bool TryParseCursor(string cursorName, out Cursor cursor)
	{
		try
		{
			cursor = Cursor.Parse(cursorName);
			return true;
		}
		catch
		{
			cursor = Cursor.Default;
			return false;
		}
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
