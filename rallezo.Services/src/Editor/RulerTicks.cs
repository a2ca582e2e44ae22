/*
 * Lays out ruler marks for a unit and a zoom. GetSteps picks a minor and a major step in the
 * unit's own terms, and Get walks every minor index inside the requested page range, turning each
 * into a page-unit position and grading it major, middle or minor. BasePixels links the two by
 * converting one unit step into page units.
 */
using System.Globalization;
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor;

/// <summary>One mark on a ruler: where it falls, how long it is drawn, and the figure under a major one.</summary>
public readonly record struct RulerTick(double Position, RulerTickSize Size, string? Label);

/// <summary>
/// The marks on a ruler under a zoom. Minor marks stand far enough apart not to blur together; a
/// middle mark falls halfway between two majors when the minors between them are even in number;
/// a major mark carries the figure for its distance from the page's origin. The spacing is
/// <see cref="GetSteps"/>.
/// </summary>
public static class RulerTicks
{
    /// <summary>How many page-model units make an inch.</summary>
    public const double PageUnitsPerInch = 72;

    /// <summary>Closer than this and the marks blur together.</summary>
    public const double MinimumMinorSpacing = 6;

    /// <summary>How far apart the major marks have to be before numbering them reads as anything at all.</summary>
    public const double MinimumLabelSpacing = 44;

    /// <summary>
    /// Candidate steps in the unit's base steps, smallest first; GetSteps relies on this order to
    /// take the first one that fits.
    /// </summary>
    private static readonly double[] MetricSteps = [1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000];

    private static readonly double[] InchSteps = [0.0625, 0.125, 0.25, 0.5, 1, 2, 5, 10, 20, 50, 100];

    /// <summary>
    /// The marks between <paramref name="from"/> and <paramref name="to"/> - page-model units -
    /// drawn in a ruler at <paramref name="scale"/>, starting from the top left of the page.
    /// </summary>
    public static IReadOnlyList<RulerTick> Get(
        LengthUnit unit, double scale, double from, double to, CultureInfo? culture = null)
    {
        var ticks = new List<RulerTick>();
        // A scale that is not positive or not finite, or a reversed range, yields no marks.
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale) || to < from)
        {
            return ticks;
        }

        var (minor, major) = GetSteps(unit, scale);
        var unitPixels = BasePixels(unit);
        var everyMinor = (long)Math.Round(major / minor);
        // A middle mark is used only when the minors between two majors split evenly; with two
        // minors everyMiddle is 1 and is skipped below.
        var everyMiddle = everyMinor % 2 == 0 ? everyMinor / 2 : 0;

        // The small slop keeps a mark that lies exactly on from or to despite floating-point
        // error.
        var first = (long)Math.Ceiling(from / (minor * unitPixels) - 1e-9);
        var last = (long)Math.Floor(to / (minor * unitPixels) + 1e-9);
        for (var index = first; index <= last; index++)
        {
            var position = index * minor * unitPixels;
            // Figures use the absolute index, so marks before the origin show positive figures
            // too.
            if (index % everyMinor == 0)
            {
                ticks.Add(new RulerTick(
                    position, RulerTickSize.Major, Format(unit, Math.Abs(index) * minor, culture)));
            }
            else if (everyMiddle > 1 && index % everyMiddle == 0)
            {
                ticks.Add(new RulerTick(position, RulerTickSize.Middle, null));
            }
            else
            {
                ticks.Add(new RulerTick(position, RulerTickSize.Minor, null));
            }
        }

        return ticks;
    }

    /// <summary>
    /// How many of the unit's own steps fall between the marks: the smallest step that does not
    /// crowd the screen, then the step the majors go up by - a multiple of it, large enough
    /// between majors to write a figure under the mark.
    /// </summary>
    public static (double Minor, double Major) GetSteps(LengthUnit unit, double scale)
    {
        var steps = unit == LengthUnit.inch ? InchSteps : MetricSteps;
        // At scale 1 in inches, one inch is 72 screen pixels: 0.0625 gives 4.5 pixels, too close,
        // so minor is 0.125 at 9. For majors, 0.25 is under the 0.5 floor, 0.5 gives 36 pixels and
        // 1 gives 72, so major is 1, with eight minors and a middle mark at each half inch.
        var screenPixelsPerBase = BasePixels(unit) * scale;
        var minor = steps.FirstOrDefault(
            step => step * screenPixelsPerBase >= MinimumMinorSpacing, steps[^1]);
        var closestNumbers = unit switch
        {
            LengthUnit.cm => 10d,
            LengthUnit.inch => 0.5,
            _ => 0,
        };
        var major = steps
            .Where(step => step > minor && IsMultiple(step, minor) && step >= closestNumbers)
            .FirstOrDefault(step => step * screenPixelsPerBase >= MinimumLabelSpacing, steps[^1]);
        // When no larger step fits, the fallback is the largest step, which need not be a multiple
        // of minor; every minor mark then becomes a major.
        if (major < minor || !IsMultiple(major, minor))
        {
            major = minor;
        }

        return (minor, major);
    }

    /// <summary>How many page-model units one step of the unit's scale is: an inch, or a millimetre for the metric units.</summary>
    private static double BasePixels(LengthUnit unit) => unit == LengthUnit.inch
        ? PageUnitsPerInch
        : 2.834645669291339;

    private static bool IsMultiple(double value, double step) =>
        Math.Abs(value / step - Math.Round(value / step)) < 1e-9;

    private static string Format(LengthUnit unit, double baseValue, CultureInfo? culture)
    {
        // Centimetre figures come from millimetre steps, so a step of 20 is written as 2.
        var value = unit == LengthUnit.cm ? baseValue / 10 : baseValue;
        return value.ToString("0.##", culture ?? CultureInfo.CurrentCulture);
    }
}
