/*
 * One settings row keyed by Name, with an optional type tag and an optional text payload.
 */
using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities;

public class Setting
{
    [Key][StringLength(50)] public string Name { get; set; } = null!;
    [StringLength(20)]
    public string? Type { get; set; }
    public string? Data { get; set; }
}
