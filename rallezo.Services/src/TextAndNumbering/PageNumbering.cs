/*
 * Turns a page index into the text shown as its page number. GetPageText takes the file's sections
 * from GetSectionsForFile and picks the last one starting at or before the page. It bounds that
 * section with GetSectionEndPage, numbers its main pages consecutively from StartAt and
 * sub-numbers fold-out pages under the main page they attach to. FormatNumber renders each number
 * in the chosen style. ExpandTokens fills the total token in the prefix and suffix with the number
 * of the section's last main page.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Infrastructure.Conversion;
using rallezo.Domain.Entities;

namespace rallezo.Services.TextAndNumbering;

/// <summary>How page numbers are turned into text, for the pages as well as for the overlay.</summary>
public static class PageNumbering
{
    /// <summary>
    /// Matched without regard to case, so "{Total}" is replaced as well.
    /// </summary>
    public const string TotalToken = "{total}";

    /// <summary>A number in the given style; roman numerals above 3999 and numbers below 1 stay plain digits.</summary>
    public static string FormatNumber(int value, PageNumberStyle style) => style switch
    {
        _ when value <= 0 => value.ToString(),
        PageNumberStyle.LowerRoman => value <= 3999 ? Roman.ToRoman(value).ToLowerInvariant() : value.ToString(),
        PageNumberStyle.UpperRoman => value <= 3999 ? Roman.ToRoman(value) : value.ToString(),
        PageNumberStyle.PageNumberLowerAlpha => ToAlpha(value, 'a'),
        PageNumberStyle.UpperAlpha => ToAlpha(value, 'A'),
        _ => value.ToString(),
    };

    /// <summary>
    /// Letters repeat rather than carry over: 1 is "a", 26 is "z", 27 is "aa" and 28 is "bb";
    /// FormatNumber only calls this for values of 1 or more.
    /// </summary>
    private static string ToAlpha(int value, char firstLetter)
    {
        var letter = (char)(firstLetter + (value - 1) % 26);
        var repeat = (value - 1) / 26 + 1;

        return new string(letter, repeat);
    }

    /// <summary>
    /// The sections that apply to a file — directly linked ones if there are any, otherwise
    /// the unlinked ones — ordered by their start page.
    /// </summary>
    public static IReadOnlyList<PageNumberSectionModel> GetSectionsForFile(PageNumbersCanvasObjectModel model, string? fullFileName)
    {
        // A section counts as linked only on an exact, case-sensitive match of its file name; a
        // null file name matches none, so the unlinked sections are used.
        var linked = model.Sections.Where(s => !string.IsNullOrEmpty(s.FullFileName) && s.FullFileName == fullFileName).ToList();
        var sections = linked.Count > 0 ? linked : model.Sections.Where(s => string.IsNullOrEmpty(s.FullFileName)).ToList();

        return sections.OrderBy(s => s.StartPage).ToList();
    }

    /// <summary>
    /// The page number for a page — or <see langword="null"/> when no section covers it,
    /// or when the page is the last one of a document that skips it.
    /// </summary>
    public static string? GetPageText(PageNumbersCanvasObjectModel model, string? fullFileName,
        int pageNumber, int numPages, IReadOnlyDictionary<int, FoldOutPageType>? foldouts = null)
    {
        // Checked before any section lookup, so the skipped last page gets no number even when a
        // section covers it.
        if (model.SkipLastPage && pageNumber == numPages)
            return null;

        // Start pages below 1 are treated as page 1.
        var ordered = GetSectionsForFile(model, fullFileName)
            .Select(s => (Section: s, Start: Math.Max(s.StartPage, 1)))
            .OrderBy(s => s.Start)
            .ToList();

        // A page before every section's start belongs to no section and gets null.
        var index = ordered.FindLastIndex(s => s.Start <= pageNumber);
        if (index == -1)
            return null;

        var (section, startPage) = ordered[index];
        var nextSection = index + 1 < ordered.Count ? ordered[index + 1].Start : (int?)null;
        var endPage = GetSectionEndPage(section, startPage, nextSection, numPages);

        // Since a later section would have been picked if it started here, this only rejects pages
        // past the section's own EndPage or past the document's end.
        if (pageNumber > endPage)
            return null;

        var pages = Enumerable.Range(startPage, endPage - startPage + 1).ToList();
        // Fold-outs only take effect when sub-numbering is on, and only those inside this
        // section's page range; otherwise every page is a main page.
        var sectionFoldouts = model.UseFoldoutSubNumbering && foldouts != null
            ? pages.Where(foldouts.ContainsKey).ToDictionary(p => p, p => foldouts[p])
            : new Dictionary<int, FoldOutPageType>();

        var mainPages = pages.Where(p => !sectionFoldouts.ContainsKey(p)).ToList();
        // A section made only of fold-outs numbers them as ordinary pages, so there is always a
        // main page to attach to and to take the total from.
        if (mainPages.Count == 0)
        {
            mainPages = pages;
            sectionFoldouts = new Dictionary<int, FoldOutPageType>();
        }

        // Each main page gets the next number.
        var byMainPage = mainPages.Select((page, index) => (page, number: section.StartAt + index))
            .ToDictionary(p => p.page, p => p.number);

        // The total is the number of the section's last main page.
        var total = FormatNumber(byMainPage[mainPages[^1]], section.Style);

        // Example: pages 3 to 6 with StartAt 1 and page 4 a right-side fold-out give main pages 3,
        // 5 and 6 the numbers 1, 2 and 3, and a total of 3.
        if (byMainPage.TryGetValue(pageNumber, out var mainNumber))
        {
            return ExpandTokens(model.Prefix, total) + FormatNumber(mainNumber, section.Style)
                + ExpandTokens(model.Suffix, total);
        }

        // Each fold-out is mapped to its main page; in the example page 4 attaches to page 3 and
        // reads "1", the separator, then "1".
        var mainPageFor = sectionFoldouts.Keys.Order().ToDictionary(
            p => p, p => GetFoldoutMainPage(p, sectionFoldouts[p], mainPages));

        var mainPage = mainPageFor[pageNumber];
        // The sub-number counts the fold-outs on the same main page up to and including this one,
        // so two fold-outs after page 3 read as sub-numbers 1 and 2.
        var subNumber = mainPageFor.Count(f => f.Value == mainPage && f.Key <= pageNumber);
        var number = FormatNumber(byMainPage[mainPage], section.Style) + model.FoldoutSubNumberSeparator
                     + FormatNumber(subNumber, model.FoldoutSubNumberStyle);

        return ExpandTokens(model.Prefix, total) + number + ExpandTokens(model.Suffix, total);
    }

    /// <summary>The main page a foldout attaches to, given which side it opens towards.</summary>
    private static int GetFoldoutMainPage(int foldoutPage, FoldOutPageType side, List<int> mainPages)
    {
        // The lookups return -1 when no main page lies on that side; a left fold-out then falls
        // back to the page before it, and any other to the page after it.
        var below = mainPages.LastOrDefault(p => p < foldoutPage, -1);
        var above = mainPages.FirstOrDefault(p => p > foldoutPage, -1);

        return side == FoldOutPageType.Left
            ? (above != -1 ? above : below)
            : (below != -1 ? below : above);
    }

    private static int GetSectionEndPage(PageNumberSectionModel section, int startPage, int? nextSectionStartPage, int numPages)
    {
        // Starts at the document's last page but never before the section start; the next
        // section's start and the section's EndPage can only shorten it. The final Max keeps at
        // least one page, so an EndPage of 3 on a section starting at 5 still yields 5.
        var endPage = Math.Max(startPage, numPages);

        if (nextSectionStartPage is { } nextStart)
            endPage = Math.Min(endPage, nextStart - 1);

        if (section.EndPage is { } sectionEnd)
            endPage = Math.Min(endPage, sectionEnd);

        return Math.Max(startPage, endPage);
    }

    /// <summary>
    /// A null or empty prefix or suffix becomes empty text.
    /// </summary>
    private static string ExpandTokens(string? text, string total)
        => string.IsNullOrEmpty(text) ? string.Empty : text.Replace(TotalToken, total, StringComparison.OrdinalIgnoreCase);
}
