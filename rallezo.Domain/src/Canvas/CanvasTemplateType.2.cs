/*
 * A named category row that CanvasTemplate references through TemplateTypeId; Name must be set
 * when the row is created.
 */
namespace rallezo.Domain.Entities.Canvas;

public class CanvasTemplateType
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
}
