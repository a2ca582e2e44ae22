using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities;

/// <summary>
/// Name is the key, so each setting exists once; Data is stored as text and Type describes how to
/// read it.
/// </summary>
public class Setting
{
    [Key]           // Name is now the entity key; unique WITHOUT DuckDB indexes
    [StringLength(50)]
    public string Name { get; set; } = null!;

    [StringLength(20)]
    public string? Type { get; set; }
    public string? Data { get; set; }
}
