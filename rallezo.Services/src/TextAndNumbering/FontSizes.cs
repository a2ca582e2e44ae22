/*
 * Parses, rounds, formats and steps font sizes in half-point units between 1 and 1638 points.
 * TryParse strips an optional pt suffix and tries the given culture, then the invariant one. It
 * rounds through Round before the range check, so every size it accepts is a half-point multiple.
 * Grow and Shrink walk the Standard list and step by tens or single points outside it. NextInList
 * and PreviousInList return null past the list's ends instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.TextAndNumbering;

/// <summary>
/// The font sizes that are offered in the settings, and how sizes are parsed, rounded and stepped.
/// </summary>
public static class FontSizes
{
    public const double Minimum = 1;
    public const double Maximum = 1638;

    /// <summary>
    /// Kept in ascending order, which Grow, Shrink and the list lookups rely on, with Standard[0]
    /// as the smallest and Standard[^1] as the largest.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<double> Standard { get; } =
        new[] { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

    public static bool TryParse(string text, System.Globalization.CultureInfo culture, out double size)
    {
        size = 0;
        var trimmed = text?.Trim() ?? "";

        // An input like "12 pt" or "12PT" loses the suffix and any blanks before it, leaving "12".
        if (trimmed.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^2].TrimEnd();
        // The invariant culture is the fallback, so "10.5" still parses under a culture that uses
        // a comma as its decimal separator.
        if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float, culture, out var s)
            && !double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out s))
            return false;

        // The range check runs after rounding: 0.3 rounds to 0.5 and fails the minimum, while 0.8
        // rounds to 1 and passes.
        var rounded = Round(s);
        if (double.IsNaN(rounded) || rounded is < Minimum or > Maximum)
            return false;

        size = rounded;
        return true;
    }

    /// <summary>Half a point is the finest usable step.</summary>
    public static double Round(double size)
        => Math.Round(size * 2, MidpointRounding.AwayFromZero) / 2;

    /// <summary>
    /// At most one decimal is shown, so 12 formats as "12" and 10.5 as "10.5", with the culture's
    /// separator.
    /// </summary>
    public static string Format(double size, System.Globalization.CultureInfo culture)
        => Round(size).ToString("0.#", culture);

    /// <summary>
    /// One step up the list of sizes — the next size in <see cref="Standard"/>, or a step of
    /// ten once the list is exhausted.
    /// </summary>
    public static double Grow(double size)
    {
        // Below the first listed size it counts up by whole points, so 6.5 becomes 7 and 7.5
        // becomes 8.
        if (size < Standard[0])
            return Math.Min(Math.Floor(size) + 1, Standard[0]);

        // FirstOrDefault yields 0 when no listed size is larger, and the positive check treats
        // that as past the list's end: 72 then grows to 80 and 80 to 90, capped at Maximum.
        var next = Standard.FirstOrDefault(s => s > size);
        return next > 0 ? next : Math.Min((Math.Floor(size / 10) + 1) * 10, Maximum);
    }

    /// <summary>One step down the list; below the smallest size it is a plain point.</summary>
    public static double Shrink(double size)
    {
        // Above the largest listed size it steps down to the previous multiple of ten, but never
        // below 72: 85 gives 80 and 80 gives 72.
        if (size > Standard[^1])
            return Math.Max((Math.Ceiling(size / 10) - 1) * 10, Standard[^1]);

        // With nothing smaller in the list it drops a whole point, so 7.5 shrinks to 7, and 1
        // stays at 1.
        var previous = Standard.LastOrDefault(s => s < size);
        return previous > 0 ? previous : Math.Max(Math.Ceiling(size) - 1, 1);
    }

    /// <summary>The next larger size in the list, if there is one.</summary>
    public static double? NextInList(double size)
        => Standard.Where(s => s > size).Cast<double?>().FirstOrDefault();

    public static double? PreviousInList(double size)
        => Standard.Where(s => s < size).Cast<double?>().LastOrDefault();

    /// <summary>
    /// Adds whole points and clamps, so Step(1638, 2) stays at 1638; no half-point rounding is
    /// applied here.
    /// </summary>
    public static double Step(double size, int points)
        => Math.Clamp(size + points, Minimum, Maximum);

    /// <summary>
    /// Math.Clamp passes NaN through unchanged, so NaN is mapped to Minimum first.
    /// </summary>
    public static double Clamp(double size)
        => double.IsNaN(size) ? Minimum : Math.Clamp(size, Minimum, Maximum);
}
