using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>
/// BuiltInKey is null for custom papers; sizes are always stored in millimetres.
/// </summary>
public class PaperUse
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    // Built-in type key (e.g., "A4", "Letter", etc.)
    [StringLength(100)]
    public string? BuiltInKey { get; set; }   // null for custom
    [StringLength(50)]
    public string? Name { get; set; } = null;
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }

    public PaperType PaperType { get; set; }
    public PaperKind PaperKind { get; set; }     // e.g., A4, Letter, etc.

    /// <summary>
    /// Flags say which print types this paper allows.
    /// </summary>
    public bool Single { get; set; }
    public bool DoubleLong { get; set; }
    public bool DoubleShort { get; set; }
    public bool TwoUp { get; set; }
    public bool Booklet { get; set; }

    // Custom flag: true if not a built-in (user-defined/imported)
    public bool IsCustom { get; set; }
}
