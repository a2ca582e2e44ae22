/*
 * Records one applied data migration by its id, with the UTC time and application version it ran
 * under.
 */
using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities;

public class AppliedDataMigration
{
    [Key, StringLength(100)]
    public string Id { get; set; } = string.Empty;

    public DateTime AppliedUtc { get; set; }

    [StringLength(50)]
    public string? ApplicationVersion { get; set; }
}
