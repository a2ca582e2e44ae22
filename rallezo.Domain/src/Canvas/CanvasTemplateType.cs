/*
 * Named category for canvas templates; Name is required, so every object initializer must set it.
 */
namespace rallezo.Domain.Entities.Canvas;

public class CanvasTemplateType
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
}
