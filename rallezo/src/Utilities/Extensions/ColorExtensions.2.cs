/*
 * Formats a color as an eight-digit hex string with alpha first, so opaque red gives #FFFF0000.
 */
using Avalonia.Media;

namespace rallezo.Utilities.Extensions
{
    /// <summary>
    /// https://github.com/reactiveui/Avalonia.ReactiveUI.Template
    /// </summary>
    public static class ColorExtensions
    {
        public static string ToHexString(this Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
