/*
 * Turns a tab's icon, as the icon providers hand it out, into the icon source a navigation item
 * shows: its path data drawn to fit. An icon without path data, or any other value, gives no icon.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using Projektanker.Icons.Avalonia.Models;

namespace rallezo.Converters;

public class IconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IconModel { Path.Value: { Length: > 0 } path }
            ? new FAPathIconSource { Data = Geometry.Parse(path), Stretch = Stretch.Uniform }
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
