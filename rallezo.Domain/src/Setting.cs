/*
 * One settings row keyed by Name, with a type tag and a text payload.
 */
using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities;

public class Setting
{
    [Key][StringLength(50)] public string Name { get; set; } = null!;
    [StringLength(20)]
    public string Type { get; set; } = null!;
    public string Data { get; set; } = null!;
}
