/*
 * Records each applied data migration under a unique Id of up to 100 characters, with its UTC
 * apply time and an optional application version.
 */
using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities;

public class AppliedDataMigration
{
    [Key, StringLength(100)]
    public string Id { get; set; } = string.Empty;   // e.g. "003-print-config.json"
    public DateTime AppliedUtc { get; set; }
    [StringLength(50)]
    public string? ApplicationVersion { get; set; }  // e.g. "2.9.1.0"
}
