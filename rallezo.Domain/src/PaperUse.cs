/*
 * Describes one paper size in millimetres, with its type and kind and independent flags for the
 * layouts it supports.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class PaperUse
{
    [Key][Column("ID")][StringLength(50)] public Guid Id { get; set; }

    [StringLength(100)]
    public string? BuiltInKey { get; set; }   // null for user-created

    [StringLength(50)]
    public string Name { get; set; } = null!;

    /// <summary>
    /// Sizes are millimetres as doubles; a 210 by 297 sheet is stored as WidthMm 210 and HeightMm
    /// 297.
    /// </summary>
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }

    public PaperType PaperType { get; set; }
    public PaperKind PaperKind { get; set; }

    /// <summary>
    /// These flags are independent, so one paper can allow single, double, two-up and booklet
    /// layouts at the same time.
    /// </summary>
    public bool Single { get; set; }
    public bool DoubleLong { get; set; }
    public bool DoubleShort { get; set; }
    public bool TwoUp { get; set; }
    public bool Booklet { get; set; }
    public bool IsCustom { get; set; }
}
