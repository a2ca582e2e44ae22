/*
 * Identifies a template type by id and a required name.
 */
namespace rallezo.Services.Editor.Models;

public class CanvasTemplateTypeModel
{
    public System.Guid Id { get; set; }
    public required string Name { get; set; }
}
