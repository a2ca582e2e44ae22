/*
 * Defines a naming pattern shared by sections of one ensemble: prefix, suffix, a file-name number
 * style, and two optional sub-number style and separator pairs, ordered by DisplayIndex.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class SectionNamingGroup
{
    [Key]
    [Column("ID")]
    public Guid Id { get; set; }

    [Column("EnsembleID")]
    public Guid EnsembleId { get; set; }

    [ForeignKey(nameof(EnsembleId))]
    public Ensemble? Ensemble { get; set; }

    /// <summary>
    /// Required makes these columns non-nullable; under data-annotation validation an empty string
    /// also fails Required, because AllowEmptyStrings is off by default.
    /// </summary>
    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [StringLength(50)]
    public string Prefix { get; set; } = string.Empty;

    [Required]
    [StringLength(50)]
    public string Suffix { get; set; } = string.Empty;

    public FileNameNumberStyle NumberStyle { get; set; } = FileNameNumberStyle.Number;

    public int DisplayIndex { get; set; }

    /// <summary>
    /// Nullable style and separator pairs let a group leave sub-numbering unset.
    /// </summary>
    public SubNumberStyle? SubNumberStyle { get; set; }

    [StringLength(10)]
    public string? SubNumberSeparator { get; set; }

    public SubNumberStyle? NameSubNumberStyle { get; set; }

    [StringLength(10)]
    public string? NameSubNumberSeparator { get; set; }

    /// <summary>
    /// The other end of Section.SectionNamingGroup; removing a section from this set clears that
    /// section's optional link.
    /// </summary>
    public ICollection<Section> Sections { get; set; } = new HashSet<Section>();
}
