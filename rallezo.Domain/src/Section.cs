/*
 * An orchestra section within an ensemble: placed by two indices, typed by kind and role, tied to
 * a family and optionally to a naming group, with localized names, abbreviations and join rows to
 * its instruments. A new section defaults to the symphony orchestra ensemble, the instrument kind,
 * no role, and enabled.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class Section
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    [Column("EnsembleID")]
    public Guid EnsembleId { get; set; } = BuiltInEnsembles.SymphonyOrchestraId;

    [ForeignKey(nameof(EnsembleId))]
    public Ensemble? Ensemble { get; set; } = null;

    /// <summary>
    /// Two indices let a section's position in the orchestra differ from its order in displayed
    /// lists.
    /// </summary>
    public int SectionWithinOrchestraIndex { get; set; }
    public int SectionDisplayIndex { get; set; }

    public SectionKind Kind { get; set; } = SectionKind.Instrument;
    public SectionRole Role { get; set; } = SectionRole.None;
    public bool IsBuiltIn { get; set; }
    public bool IsEnabled { get; set; } = true;

    [Column("FamilyID")]
    [StringLength(50)]
    public Guid FamilyId { get; set; }

    [StringLength(50)]
    [Obsolete]
    public string LegacyName { get; set; } = null!;

    /// <summary>
    /// The nullable key makes the naming group optional; a section without one keeps a null
    /// SectionNamingGroup.
    /// </summary>
    [Column("SectionNamingGroupID")]
    public Guid? SectionNamingGroupId { get; set; }

    [ForeignKey(nameof(SectionNamingGroupId))]
    public SectionNamingGroup? SectionNamingGroup { get; set; }

    [InverseProperty(nameof(SectionName.Section))]
    public ICollection<SectionName> Names { get; set; } =
        new HashSet<SectionName>();

    [ForeignKey(nameof(FamilyId))]
    public Family? Family { get; set; } = null;

    [InverseProperty(nameof(SectionAbbreviation.Section))]
    public ICollection<SectionAbbreviation> Abbreviations { get; set; } =
        new HashSet<SectionAbbreviation>();

    /// <summary>
    /// Instruments are reached through SectionInstrument rows, each pairing this section with one
    /// instrument; the same row also appears in that instrument's Memberships.
    /// </summary>
    [InverseProperty(nameof(SectionInstrument.Section))]
    public ICollection<SectionInstrument> InstrumentMemberships { get; set; } =
        new HashSet<SectionInstrument>();
}
