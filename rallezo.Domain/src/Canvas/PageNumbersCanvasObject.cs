/*
 * Page-number text with a prefix and suffix, optional sub-numbers for foldout pages, numbering
 * sections stored as JSON, and flags for skipping the last page and mirroring on even pages.
 */
namespace rallezo.Domain.Entities.Canvas;

public class PageNumbersCanvasObject : TextFormattingCanvasObject
{
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;

    /// <summary>
    /// Sub-numbering is on by default, using lower-case letters and an empty separator.
    /// </summary>
    public bool UseFoldoutSubNumbering { get; set; } = true;

    public PageNumberStyle FoldoutSubNumberStyle { get; set; } = PageNumberStyle.PageNumberLowerAlpha;

    public string FoldoutSubNumberSeparator { get; set; } = string.Empty;

    public string NumberingSectionsJson { get; set; } = string.Empty;

    //skip the _printedpage parameter page
    public bool SkipLastPage { get; set; }
    //count pages and put them on alternating sides; if false, print the number centered between canvas page edges.
    public bool MirrorOnEvenPages { get; set; }
}
