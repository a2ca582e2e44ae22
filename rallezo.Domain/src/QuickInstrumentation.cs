/*
 * A preset instrumentation offered as a quick choice for one ensemble, with an icon, display order
 * and localized names. The obsolete single-string DisplayName and Instrumentation fields remain
 * beside their replacements, DisplayNames and Structure.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class QuickInstrumentation
{
    [Key, Column("ID"), StringLength(50)]
    public Guid Id { get; set; }

    /// <summary>
    /// New presets belong to the built-in symphony orchestra ensemble unless another EnsembleId is
    /// set.
    /// </summary>
    [Column("EnsembleID")]
    public Guid EnsembleId { get; set; } = BuiltInEnsembles.SymphonyOrchestraId;

    [ForeignKey(nameof(EnsembleId))]
    public Ensemble? Ensemble { get; set; } = null;

    /// <summary>
    /// Limited to 8 characters, enough for a short symbol rather than a file path.
    /// </summary>
    [StringLength(8)]
    public string Icon { get; set; } = string.Empty;
    public int DisplayIndex { get; set; }

    [StringLength(50)]
    [Obsolete]
    public string DisplayName { get; set; } = string.Empty;

    public Dictionary<string, string>? DisplayNames { get; set; }

    [Obsolete]
    public string Instrumentation { get; set; } = string.Empty;
    public string? Structure { get; set; }

    public bool IsMandatory { get; set; }
    public bool InUse { get; set; }
    public bool IsEditable { get; set; }
}
