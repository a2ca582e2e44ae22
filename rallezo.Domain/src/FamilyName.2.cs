/*
 * One localized name of a Family, keyed by its own Guid and joined to the family by FamilyId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class FamilyName
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }
    [Column("FamilyID")]
    [StringLength(50)]
    public Guid FamilyId { get; set; }
    
    [StringLength(50)]
    public string Name { get; set; } = null!;
    /// <summary>
    /// These flags mark the family's default name and its plural forms among its name rows.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool IsPlural { get; set; }

    [ForeignKey("FamilyId")]
    public Family Family { get; set; } = null!;

    /// <summary>
    /// Culture holds at most two characters and defaults to "en".
    /// </summary>
    [StringLength(2)] 
    public string Culture { get; set; } = "en";
}
