/*
 * A persisted family row ordered by DisplayIndex, whose localized names are FamilyName rows linked
 * by FamilyId; the single Name column is marked obsolete.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class Family
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    public int DisplayIndex { get; set; }
    [StringLength(50)]
    [Obsolete]
    public string? Name { get; set; } = null;

    [InverseProperty("Family")]
    public ICollection<FamilyName> Names { get; set; } = new HashSet<FamilyName>();
}
