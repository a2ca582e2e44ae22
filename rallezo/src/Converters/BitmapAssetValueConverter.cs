/*
 * Turns a string asset path bound in a view into a Bitmap loaded from the application's packaged
 * assets, and the shared Instance lets views use it without creating their own.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Globalization;
using System.Reflection;

namespace rallezo.Converters;

public class BitmapAssetValueConverter : IValueConverter
{
	public static BitmapAssetValueConverter Instance = new BitmapAssetValueConverter();

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value == null)
			return null;

		// Conversion happens only for a string whose target accepts a Bitmap, and anything else
		// reaches the NotSupportedException below.
		if (value is string rawUri && targetType.IsAssignableFrom(typeof(Bitmap)))
		{
			Uri uri;

			// Allow for assembly overrides
			if (rawUri.StartsWith("avares://"))
			{
				uri = new Uri(rawUri);
			}
			else
			{
				string? assemblyName = Assembly.GetEntryAssembly()!.GetName().Name;
				uri = new Uri($"avares://{assemblyName}/{rawUri}");
			}

			// The asset stream is disposed when Convert returns, after the Bitmap has been built
			// from it.
			using var asset = AssetLoader.Open(uri);

			return new Bitmap(asset);
		}

		throw new NotSupportedException();
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
