/*
 * Works out how a text box's string wraps and how much of it shows inside the box. Fit builds a
 * TextLayout with Create and counts the whole lines that fit the height with FittingLines. It then
 * checks each fitting line with Cut for glyphs running past the right edge. Overflow is reported
 * when non-blank text remains below or a non-blank part of a line is cut. Padding and Tolerance
 * are shared by all these edge tests, so changing either moves them together.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Media.TextFormatting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace rallezo.Services.TextAndNumbering;

/// <summary>
/// Lays out the text of a text box and works out how much of it fits.
/// </summary>
public static class TextBoxLayout
{
    public const double Padding = 6;
    /// <summary>
    /// Added to every limit, so a line or glyph ending within 0.01 past an edge still counts as
    /// fitting.
    /// </summary>
    private const double Tolerance = 0.01;

    /// <summary>The layout of <paramref name="text"/> in a box of the given width.</summary>
    public static TextLayout Create(string text, Typeface typeface, double fontSize, TextAlignment alignment, double boxWidth)
        => new(text, typeface, fontSize, null, alignment, TextWrapping.WrapWithOverflow, null, null,
            FlowDirection.LeftToRight, boxWidth - Padding * 2, double.PositiveInfinity);

    /// <summary>
    /// How many whole lines of the layout fit in the box height — a line only counts when its
    /// descenders fit too.
    /// </summary>
    public static int FittingLines(TextLayout layout, Typeface typeface, double fontSize, double boxHeight)
    {
        var metrics = typeface.GlyphTypeface.Metrics;
        // Descent is scaled from design units to the font size, for example 200 units on a
        // 1000-unit em at 12 points gives 2.4; Abs covers fonts that store it as a negative value.
        var descent = Math.Abs(metrics.Descent) * fontSize / metrics.DesignEmHeight;
        var limit = boxHeight - Padding;
        var y = 0.0;
        var fit = 0;

        foreach (var line in layout.TextLines)
        {
            // Counting stops at the first line whose baseline plus descent passes the limit, even
            // if a shorter line follows it.
            if (y + line.Baseline + descent > limit + Tolerance)
                break;
            fit++;
            y += line.Height;
        }

        return fit;
    }

    /// <summary>
    /// Whether a glyph of the given advance, placed at <paramref name="x"/>, still fits within the box width.
    /// </summary>
    public static bool FitsAcross(double x, double advance, double boxWidth)
        => x + advance <= boxWidth - Padding + Tolerance;

    /// <summary>
    /// Where a line gets cut: the left edge of its cut-off part and the index of its first
    /// character — <see langword="null"/> when nothing is cut off or the cut-off part is only
    /// blanks.
    /// </summary>
    public static (double X, int Index)? Cut(TextLine line, string text, double boxWidth)
    {
        // Measuring starts at the line's Start offset, so each glyph is tested at its position
        // across the box, not from zero.
        var x = line.Start;

        foreach (var run in line.TextRuns)
        {
            // Only shaped runs are walked; any other run adds nothing to x.
            if (run is not ShapedTextRun { GlyphRun.GlyphInfos: var glyphs })
                continue;

            for (var i = 0; i < glyphs.Count; i++)
            {
                // Ligatures are several glyphs for one cluster — they either fit whole or not at all.
                var advance = glyphs[i].GlyphAdvance;
                while (i + 1 < glyphs.Count && glyphs[i + 1].GlyphCluster == glyphs[i].GlyphCluster)
                    advance += glyphs[++i].GlyphAdvance;

                if (!FitsAcross(x, advance, boxWidth))
                {
                    // The cut index comes from hit-testing just past x and is clamped into the
                    // line's own character range before slicing.
                    var first = Math.Clamp(line.GetCharacterHitFromDistance(x + Tolerance).FirstCharacterIndex,
                        line.FirstTextSourceIndex, line.FirstTextSourceIndex + line.Length);
                    var last = Math.Min(line.FirstTextSourceIndex + line.Length, text.Length);

                    // A cut that would only remove blanks returns null, so trailing spaces running
                    // past the edge do not count as cut text.
                    return !string.IsNullOrWhiteSpace(text[Math.Min(first, last)..last]) ? ((double X, int Index)?)(x, first) : null;
                }

                x += advance;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the text overflows the box, and — when it does — for each line that fits, the
    /// area to clear from where the line is cut.
    /// </summary>
    public static (bool Overflow, IReadOnlyList<Rect> Clears) Fit(string text, Typeface typeface,
        double fontSize, TextAlignment alignment, double boxWidth, double boxHeight)
    {
        // Empty text, a non-positive size or a box no wider than both paddings report no overflow
        // and no clear areas without building a layout.
        if (string.IsNullOrEmpty(text) || fontSize <= 0 || boxWidth <= Padding * 2)
            return (false, null);

        var layout = Create(text, typeface, fontSize, alignment, boxWidth);

        // The finally disposes the layout on every return path, including the early one when
        // nothing overflows.
        try
        {
            var lines = layout.TextLines;
            var fitting = FittingLines(layout, typeface, fontSize, boxHeight);

            // Lines below the fitting ones count as overflow only when non-blank text follows from
            // the first of them; the start index is capped at the text length for the slice.
            var more = fitting < lines.Count
                       && !string.IsNullOrWhiteSpace(text[Math.Min(lines[fitting].FirstTextSourceIndex, text.Length)..]);

            var cuts = lines.Take(fitting).Select(line => Cut(line, text, boxWidth)).ToList();

            // Nothing hard would be cut off, so the text fits as it is.
            if (!more && cuts.All(cut => cut == null))
                return (false, null);

            // One clear box per fitting line, reaching up to where that line is cut.
            var clears = new List<Rect>();
            var top = Padding;

            for (var i = 0; i < fitting; i++)
            {
                // Each rectangle spans from this y down to the line's lower edge; the first starts
                // at -boxHeight and so covers everything above the box, and later ones begin where
                // the previous line ended.
                var bottom = i == 0 ? -boxHeight : top;
                // An uncut line clears out to twice the box width, and a cut one clears only up to
                // its cut point shifted by Padding. With a 100-wide box and a cut at 60, the area
                // runs from -100 to 66, so the space left of the box is cleared too.
                var end = cuts[i] is (var cutX, _) ? Padding + cutX : 2 * boxWidth;
                var x = Math.Min(-boxWidth, end);

                clears.Add(new Rect(x, bottom, end - x, top + lines[i].Height - bottom));
                top += lines[i].Height;
            }

            return (true, clears);
        }
        finally
        {
            layout.Dispose();
        }
    }

    /// <inheritdoc cref="Fit"/>
    public static bool Overflows(string text, Typeface typeface, double fontSize, TextAlignment alignment,
        double boxWidth, double boxHeight)
        => Fit(text, typeface, fontSize, alignment, boxWidth, boxHeight).Overflow;
}
