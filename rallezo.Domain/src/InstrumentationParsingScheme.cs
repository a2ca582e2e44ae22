/*
 * Describes how an ensemble's instrumentation text is broken apart: three tiers of separator
 * strings, left and right bracket lists, and an ordered set of InstrumentationParsingSegment rows.
 * IsBuiltIn and IsDefault let stock schemes sit beside user-made ones.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class InstrumentationParsingScheme
{
    [Key, Column("ID")]
    public Guid Id { get; set; }

    [Column("EnsembleID")]
    public Guid EnsembleId { get; set; }

    [ForeignKey(nameof(EnsembleId))]
    public Ensemble? Ensemble { get; set; } = null!;

    [StringLength(100)]
    public string Name { get; set; } = null!;

    public bool IsBuiltIn { get; set; } = false;

    public bool IsDefault { get; set; } = false;

    /// <summary>
    /// Arrays start empty rather than null, so a new scheme can be enumerated without a null check.
    /// </summary>
    public string[] PrimarySeparators { get; set; } = Array.Empty<string>();
    public string[] SecondarySeparators { get; set; } = Array.Empty<string>();
    public string[] TertiarySeparators { get; set; } = Array.Empty<string>();

    public string[] LeftBrackets { get; set; } = Array.Empty<string>();
    public string[] RightBrackets { get; set; } = Array.Empty<string>();

    public bool UsesSeparatorSettings { get; set; } = false;

    /// <summary>
    /// The set keeps no order, so segments have to be sorted by their Order value before being
    /// applied in sequence.
    /// </summary>
    [InverseProperty(nameof(InstrumentationParsingSegment.Scheme))]
    public ICollection<InstrumentationParsingSegment> Segments { get; set; } =
        new HashSet<InstrumentationParsingSegment>();
}
