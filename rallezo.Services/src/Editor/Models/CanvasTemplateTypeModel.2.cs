/*
 * Template type identified by id and a required name.
 */
namespace rallezo.Services.Editor.Models;

public class CanvasTemplateTypeModel
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
}
