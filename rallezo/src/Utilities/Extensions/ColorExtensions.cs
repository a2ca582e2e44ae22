/*
 * Formats a colour as #AARRGGBB, with two uppercase hex digits per channel and alpha first.
 */
using Avalonia.Media;

namespace rallezo.Utilities.Extensions;

public static class ColorExtensions
{
    public static string ToHexString(this Color color) =>
        $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
}
