/*
 * Default print settings for one Section: paper, copy count, print type, whether part numbers
 * print, and an optional desk-number prefix. Both SectionId and PaperId are required and link to
 * Section and PaperUse.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class SectionPrintDefault
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    [Column("SectionID")]
    [StringLength(50)]
    public Guid SectionId { get; set; }

    /// <summary>
    /// This map may be null; the single Name column below is marked obsolete.
    /// </summary>
    public Dictionary<string, string>? DisplayNames { get; set; }

    [Column("PaperID")]
    [StringLength(50)]
    public Guid PaperId { get; set; }

    [StringLength(50)]
    [Obsolete]
    public string? Name { get; set; } = null;

    public int DefaultNumCopies { get; set; }
    public PrintType DefaultPrintType { get; set; }
    public bool DefaultPrintPartNumbers { get; set; }
    public string? DeskNumberPrefix { get; set; }

    [ForeignKey("SectionId")]
    public Section Section { get; set; } = null!;

    [ForeignKey("PaperId")]
    public PaperUse Paper { get; set; } = null!;
}
