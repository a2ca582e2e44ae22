/*
 * Holds the settings for numbering printed copies and derives the values printing actually uses.
 * The effective suffix falls back to the default format, spare copies apply only to the Part
 * style, and the total is passed through CopyTotals. CopyTotals lists which totals each style and
 * number source allows and replaces any total that is not allowed. CopyLabelSet records which
 * copies go without a part number and each section's highest part number.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.Printing;

/// <summary>
/// Where per-copy part labels come from. Platform-neutral and pure.
/// </summary>
public sealed record CopyNumbering(
    CopyNumberStyle            Style         = CopyNumberStyle.CopyNumberPart,
    CopyPartNumberSource       Number        = default,
    CopyFirstCopy              FirstCopy     = CopyFirstCopy.CopyFirstCopyPlain,
    CopyCombinedParts          CombinedParts = CopyCombinedParts.CopyCombinedEachPlayer,
    CopyExtraCopies            ExtraCopies   = CopyExtraCopies.CopyExtraSuffix,
    SubNumberFormat?           CopySuffix    = null,
    string                     Prefix        = "",
    CopyTotal?                 Total         = null,
    TotalStyle                 ShowTotalOn   = TotalStyle.TotalOnFirst,
    FractionBarDisplayType     FractionBar   = FractionBarDisplayType.WhenTotal,
    int                        SpareCopies   = 0,
    string                     SpareLabel    = "Spare")
{
    /// <summary>The effective suffix, <see cref="SubNumberFormat.Default"/> when unset.</summary>
    public SubNumberFormat Suffix => CopySuffix ?? SubNumberFormat.Default;

    /// <summary>
    /// Spare pages to append: only for plain part labels, and never fewer than none.
    /// </summary>
    public int Spares => Style == CopyNumberStyle.CopyNumberPart ? Math.Max(0, SpareCopies) : 0;
    /// <summary>
    /// The total actually written: the stored choice made good against what the
    /// style and source offer (see <see cref="CopyTotals"/>).
    /// </summary>
    public CopyTotal EffectiveTotal => (Total ?? (Style == CopyNumberStyle.CopyNumberPart ? CopyTotal.Part : default))
        .OfferedFor(Style, Number);
}

/// <summary>
/// What a part number may count over, per source and style. Part labels offer
/// all three choices; a section's first-voice number counts over its section
/// only, the other sources over the set or the section.
/// </summary>
public static class CopyTotals
{
    /// <summary>
    /// These shared arrays are returned by Offered itself, so every caller receives the same
    /// instance typed as a read-only list.
    /// </summary>
    private static readonly CopyTotal[] Desks     = [CopyTotal.Played, CopyTotal.ByType, CopyTotal.Part];
    private static readonly CopyTotal[] InEnsemble = [CopyTotal.Played, CopyTotal.ByType];
    private static readonly CopyTotal[] InSection  = [CopyTotal.ByType];

    /// <summary>
    /// The style is checked before the source, so the Part style always offers all three totals,
    /// whatever the number source is.
    /// </summary>
    public static IReadOnlyList<CopyTotal> Offered(CopyNumberStyle style, CopyPartNumberSource number)
        => style == CopyNumberStyle.CopyNumberPart ? Desks
         : number == CopyPartNumberSource.CopyPartNumberInSection ? InSection
         : InEnsemble;

    /// <summary>
    /// A total that is offered comes back unchanged; otherwise the Part style falls back to Part
    /// and any other style to the first total its source offers. For example, a non-Part style
    /// with a source other than SectionFirstVoice and a total of OfPart is not in the offered
    /// list, so it becomes OfSet, while with SectionFirstVoice it becomes the section's total.
    /// </summary>
    public static CopyTotal OfferedFor(this CopyTotal total, CopyNumberStyle style, CopyPartNumberSource number)
        => Offered(style, number).Contains(total)
            ? total
            : style == CopyNumberStyle.CopyNumberPart ? CopyTotal.Part : Offered(style, number)[0];
}

/// <summary>
/// Which copies carry part numbers at all.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="NotPartNumbered"/> holds the copies that carry no part number.
/// </para>
/// <para>
/// <see cref="SectionHighest"/> maps a section to the highest part number among
/// its assigned parts.
/// </para>
/// </remarks>
public sealed record CopyLabelSet(
    IReadOnlySet<int>? NotPartNumbered = null,
    IReadOnlyDictionary<Guid, int>? SectionHighest = null);
