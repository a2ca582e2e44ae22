/*
 * Print defaults for one section: a required paper, copy count, print type, whether part numbers
 * print, desk-number prefix and copy numbering, plus PartPrintOverride rows that change these for
 * single parts. Localized DisplayNames replace the obsolete Name column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class SectionPrintDefault
{
    [Key, Column("ID"), StringLength(50)]
    public Guid Id { get; set; }

    public Dictionary<string, string>? DisplayNames { get; set; }

    [StringLength(50)]
    [Obsolete]
    public string Name { get; set; } = null!;

    [Column("SectionID"), StringLength(50)]
    public Guid SectionId { get; set; }

    [ForeignKey(nameof(SectionId))]
    public Section? Section { get; set; } = null;

    /// <summary>
    /// Paper is required here, while an override's PaperId is optional, so a part without its own
    /// paper still has this one.
    /// </summary>
    [Column("PaperID"), StringLength(50)]
    public Guid PaperId { get; set; }

    [ForeignKey(nameof(PaperId))]
    public PaperUse? Paper { get; set; } = null;

    /// <summary>
    /// Counterparts of the nullable override fields on PartPrintOverride, stored here as plain
    /// non-nullable values.
    /// </summary>
    public int DefaultNumCopies { get; set; }
    public PrintType DefaultPrintType { get; set; }
    public bool DefaultPrintPartNumbers { get; set; }

    public string? DeskNumberPrefix { get; set; }

    public CopyNumberingSettings? CopyNumbering { get; set; }

    // overrides
    public ICollection<PartPrintOverride> PartOverrides { get; set; } = new HashSet<PartPrintOverride>();
}
