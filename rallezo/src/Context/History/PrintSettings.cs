/*
 * Captures a document's print and numbering settings as one value, restores them onto a document,
 * and snapshots many documents at once. The type is a positional record, so two snapshots are
 * equal when every captured value is equal. The history code uses this equality to decide whether
 * a document's settings have changed. Of reads each property from a document, ApplyTo writes the
 * same properties back, and OfEach builds a document-to-snapshot map to compare against after an
 * edit.
 */
using System.Collections.Generic;
using System.Linq;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context.History;

/// <summary>
/// Immutable snapshot of a file's <b>print</b> settings (but <b>not</b> direction),
/// sufficient to fully restore the configuration.
/// </summary>
public sealed record PrintSettings(
    int NumCopies,
    PrintType? SelectedPrintType,
    IPaper PrintedPageSize,
    string PagesToPrintString,
    int FirstDeskNumber,
    int LastDeskNumber,
    bool AddNumbering,
    string DeskNumberPrefix,
    bool OverrideNumbering,
    string PartNumbersToPrintString,
    int TotalNumParts,
    PageLocation NumberLocation,
    PagesToAddTo PagesToNumber,
    int PartNumberOverride,
    CopyNumberingSettings CopyNumbering,
    int? FirstLabel,
    int? FirstSubLabel,
    int? TotalOverride,
    string FoldoutPagesString
) {
    /// <summary>
    /// Holds the name of each of the nineteen captured properties, one per positional parameter,
    /// taken with nameof so renames stay in step. A property added to the record must also be added
    /// here, in Of and in ApplyTo, or it will not be snapshotted and restored consistently.
    /// </summary>
    public static readonly IReadOnlySet<string> Properties = new HashSet<string>() {
        nameof(NumCopies),
        nameof(SelectedPrintType),
        nameof(PrintedPageSize),
        nameof(PagesToPrintString),
        nameof(FirstDeskNumber),
        nameof(LastDeskNumber),
        nameof(AddNumbering),
        nameof(DeskNumberPrefix),
        nameof(OverrideNumbering),
        nameof(PartNumbersToPrintString),
        nameof(TotalNumParts),
        nameof(NumberLocation),
        nameof(PagesToNumber),
        nameof(PartNumberOverride),
        nameof(CopyNumbering),
        nameof(FirstLabel),
        nameof(FirstSubLabel),
        nameof(TotalOverride),
        nameof(FoldoutPagesString),
    };

    /// <summary>
    /// Create a snapshot of <paramref name="file"/>'s print settings.
    /// Note that the file's direction is ignored.
    /// </summary>
    public static PrintSettings Of(FileModel file) {
        // Arguments are positional and must follow the record's parameter order. Several of them
        // share a type (int, string, bool, int?), so swapping two of those would still compile but
        // would store values in the wrong slots.
        return new(
            file.NumCopies,
            file.SelectedPrintType,
            file.PrintedPageSize,
            file.PagesToPrintString,
            file.FirstDeskNumber,
            file.LastDeskNumber,
            file.AddNumbering,
            file.DeskNumberPrefix,
            file.OverrideNumbering,
            file.PartNumbersToPrintString,
            file.TotalNumParts,
            file.NumberLocation,
            file.PagesToNumber,
            file.PartNumberOverride,
            file.CopyNumbering,
            file.FirstLabel,
            file.FirstSubLabel,
            file.TotalOverride,
            file.FoldoutPagesString
        );
    }

    /// <summary>
    /// Apply the print settings represented by this snapshot to <paramref name="file"/>.
    /// Note that <paramref name="file"/>'s direction is unchanged.
    /// </summary>
    public void ApplyTo(FileModel file) {
        // Assigns all nineteen captured values through the document's setters, so every setting
        // named in Properties is overwritten, even one that already holds the same value.
        file.NumCopies = NumCopies;
        file.AddNumbering = AddNumbering;
        file.SelectedPrintType = SelectedPrintType;
        file.PrintedPageSize = PrintedPageSize;
        file.PagesToPrintString = PagesToPrintString;
        file.FirstDeskNumber = FirstDeskNumber;
        file.LastDeskNumber = LastDeskNumber;
        file.DeskNumberPrefix = DeskNumberPrefix;
        file.OverrideNumbering = OverrideNumbering;
        file.PartNumbersToPrintString = PartNumbersToPrintString;
        file.TotalNumParts = TotalNumParts;
        file.NumberLocation = NumberLocation;
        file.PagesToNumber = PagesToNumber;
        file.PartNumberOverride = PartNumberOverride;
        file.CopyNumbering = CopyNumbering;
        file.FirstLabel = FirstLabel;
        file.FirstSubLabel = FirstSubLabel;
        file.TotalOverride = TotalOverride;
        file.FoldoutPagesString = FoldoutPagesString;
    }

    /// <summary>
    /// Create snapshots of the print settings of each of the provided <paramref name="files"/>.
    /// Note that the files' directions are ignored.
    /// Files that occur more than once in <paramref name="files"/> are included once.
    /// </summary>
    public static Dictionary<FileModel, PrintSettings>
    OfEach(IEnumerable<FileModel> files) {
        // Distinct drops repeated documents before the map is built, because ToDictionary throws
        // on a duplicate key. For example, a list with the same document twice yields a map with
        // one entry.
        return
            files
            .Distinct()
            .ToDictionary(file => file, Of);
    }
}
