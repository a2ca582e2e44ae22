/*
 * Converts between the domain TextAlignment enum and Avalonia's TextAlignment, matching the four
 * shared values by name and mapping any other value to Left in both directions.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Extensions;

/// <summary>
/// ToAvalonia is an extension method, while FromAvalonia is a plain static method called as
/// TextAlignmentExtensions.FromAvalonia(value); Avalonia values with no domain counterpart, such as
/// Start or End, become Left.
/// </summary>
public static class TextAlignmentExtensions
{
    /// <summary>
    /// Maps Domain TextAlignment to Avalonia TextAlignment
    /// </summary>
    public static Avalonia.Media.TextAlignment ToAvalonia(this TextAlignment alignment) =>
        alignment switch
        {
            TextAlignment.Left => Avalonia.Media.TextAlignment.Left,
            TextAlignment.Center => Avalonia.Media.TextAlignment.Center,
            TextAlignment.Right => Avalonia.Media.TextAlignment.Right,
            TextAlignment.Justify => Avalonia.Media.TextAlignment.Justify,
            _ => Avalonia.Media.TextAlignment.Left
        };

    /// <summary>
    /// Maps Avalonia TextAlignment to Domain TextAlignment
    /// </summary>
    public static TextAlignment FromAvalonia(Avalonia.Media.TextAlignment alignment) =>
        alignment switch
        {
            Avalonia.Media.TextAlignment.Left => TextAlignment.Left,
            Avalonia.Media.TextAlignment.Center => TextAlignment.Center,
            Avalonia.Media.TextAlignment.Right => TextAlignment.Right,
            Avalonia.Media.TextAlignment.Justify => TextAlignment.Justify,
            _ => TextAlignment.Left
        };
}
