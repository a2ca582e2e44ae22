/*
 * One localized name of a Section, joined by SectionId, with flags for the default and plural
 * forms.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class SectionName
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    [Column("SectionID")]
    [StringLength(50)]
    public Guid SectionId { get; set; }
    
    [StringLength(50)]
    public string Name { get; set; } = null!;
    public bool IsDefault { get; set; }
    public bool IsPlural { get; set; }

    [ForeignKey("SectionId")]
    public Section Section { get; set; } = null!;

    /// <summary>
    /// Culture holds up to two characters and defaults to "en".
    /// </summary>
    [StringLength(2)] 
    public string Culture { get; set; } = "en";
}
