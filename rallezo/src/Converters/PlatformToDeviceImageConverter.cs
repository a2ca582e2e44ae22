/*
 * Turns a platform name into a bitmap loaded from the entry assembly's embedded assets. Names
 * containing "mac" or "osx" get the macOS image, and everything else, including null, gets the
 * Windows image. A shared Instance is available for markup, and each conversion decodes a new
 * Bitmap. Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace rallezo.Converters
{
    public sealed class PlatformToDeviceImageConverter : IValueConverter
    {
        public static readonly PlatformToDeviceImageConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null and non-string values become an empty string and so fall through to the Windows
            // default; lowercasing lets "MacOS" match.
            string platform = (value as string)?.Trim().ToLowerInvariant() ?? "";

            // Default icon = Windows
            string relativePath = "Assets/Images/windows.png";

            if (platform.Contains("mac") || platform.Contains("osx") || platform.Contains("macos"))
                relativePath = "Assets/Images/macos.jpg";

            // Support already-complete avares URIs too
            Uri uri;
            if (relativePath.StartsWith("avares://"))
                uri = new Uri(relativePath);
            else
            {
                // The avares URI authority is the entry assembly's name, so the images must be
                // embedded resources of the application assembly.
                var at = Assembly.GetEntryAssembly()!.GetName().Name;
                uri = new Uri($"avares://{at}/{relativePath}");
            }

            // The asset stream is disposed when Convert returns, after the Bitmap has been built
            // from it.
            using var stream = AssetLoader.Open(uri);
            return new Bitmap(stream);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
