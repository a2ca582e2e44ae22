/*
 * One step of a parsing scheme, placed by Order within its scheme and described by a Kind string
 * plus locator and targets text and optional options and doubling style text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class InstrumentationParsingSegment
{
    [Key, Column("ID")]
    public Guid Id { get; set; }

    [Column("SchemeID")]
    public Guid SchemeId { get; set; }

    /// <summary>
    /// Nothing here makes Order unique within a scheme, so two segments can share a value and then
    /// have no defined order between them.
    /// </summary>
    public int Order { get; set; }

    [StringLength(50)]
    public string Kind { get; set; } = null!;

    public string Locator { get; set; } = null!;

    public string? Options { get; set; } //comma-separated list

    public string Targets { get; set; } = null!;
    
    [StringLength(50)]
    public string? DoublingStyle { get; set; }

    [ForeignKey(nameof(SchemeId))]
    public InstrumentationParsingScheme? Scheme { get; set; } = null!;
}
