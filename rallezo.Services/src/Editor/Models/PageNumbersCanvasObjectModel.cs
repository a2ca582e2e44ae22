/*
 * Page-number text element with a prefix and suffix, an option to skip the last page, mirroring on
 * even pages and foldout sub-numbering. Numbering itself is split into sections, each tied to one
 * file and page range. Sections round-trip through a JSON string, and unreadable input falls back
 * to one default section.
 */
using System.Text.Json;
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class PageNumbersCanvasObjectModel : TextFormattingCanvasObjectModel
{
    public string Prefix { get; set; } = string.Empty;

    public string Suffix { get; set; } = string.Empty;

    public bool SkipLastPage { get; set; }

    public bool MirrorOnEvenPages { get; set; }

    /// <summary>
    /// True only for even page numbers and only when MirrorOnEvenPages is set; page 4 mirrors, page
    /// 3 doesn't.
    /// </summary>
    public bool IsMirroredOnPage(int pageNumber) =>
        MirrorOnEvenPages && pageNumber % 2 == 0;

    /// <summary>
    /// MemberwiseClone is shallow, so the copy shares the same Sections list object with the
    /// original; only the anchor and alignment are replaced with horizontally flipped values.
    /// </summary>
    public PageNumbersCanvasObjectModel CloneMirrored()
    {
        var mirrored = (PageNumbersCanvasObjectModel)MemberwiseClone();
        mirrored.PositionAnchor = PositionAnchor.MirrorHorizontally();
        mirrored.TextAlignment = TextAlignment.MirrorHorizontally();
        return mirrored;
    }

    #region Foldout sub-numbering options

    public bool UseFoldoutSubNumbering { get; set; } = true;

    public PageNumberStyle FoldoutSubNumberStyle { get; set; } = PageNumberStyle.Decimal02;

    public string FoldoutSubNumberSeparator { get; set; } = string.Empty;

    #endregion

    #region Per-file sections

    public List<PageNumberSectionModel> Sections { get; set; } = DefaultSections();

    public static List<PageNumberSectionModel> DefaultSections() => [new PageNumberSectionModel()];

    public static string SerializeSections(IEnumerable<PageNumberSectionModel> sections) =>
        JsonSerializer.Serialize(sections);

    /// <summary>
    /// Empty or whitespace input, malformed JSON, a JSON null and an empty list all return one
    /// default section, so a returned list is never empty.
    /// </summary>
    public static List<PageNumberSectionModel> DeserializeSections(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return DefaultSections();

        try
        {
            var sections = JsonSerializer.Deserialize<List<PageNumberSectionModel>>(json);
            return sections is { Count: > 0 } ? sections : DefaultSections();
        }
        catch (JsonException)
        {
            return DefaultSections();
        }
    }

    #endregion
}

/// <summary>
/// One numbering section: pages from StartPage, up to EndPage when set, are numbered from StartAt
/// in Style; the defaults number from page 1 starting at 1.
/// </summary>
public class PageNumberSectionModel
{
    public string? FullFileName { get; set; }

    public int StartPage { get; set; } = 1;

    public int StartAt { get; set; } = 1;

    public int? EndPage { get; set; }

    public PageNumberStyle Style { get; set; } = PageNumberStyle.Decimal;

    public PageNumberSectionModel Clone() => new()
    {
        FullFileName = FullFileName, StartPage = StartPage, EndPage = EndPage,
        Style = Style, StartAt = StartAt
    };
}
