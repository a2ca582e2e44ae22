/*
 * A persisted preset that holds an instrumentation string, an icon, a display order and mandatory,
 * in-use and editable flags.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class QuickInstrumentation
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    [StringLength(50)]
    [Obsolete]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// A string-to-string map that sits alongside the obsolete single DisplayName; it may be null.
    /// </summary>
    public Dictionary<string, string>? DisplayNames { get; set; }

    /// <summary>
    /// Icon is capped at eight characters.
    /// </summary>
    [StringLength(8)]
    public string Icon { get; set; } = string.Empty;

    public int DisplayIndex { get; set; }
    public bool IsMandatory { get; set; }
    public string Instrumentation { get; set; } = string.Empty;
    public bool InUse { get; set; }
    public bool IsEditable { get; set; }
}
