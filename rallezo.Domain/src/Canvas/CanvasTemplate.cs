/*
 * A named, ordered group of canvas objects with flags for mandatory, in-use, editable and whether
 * objects can be added or removed, plus a page type and an optional template type.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities.Canvas;

public class CanvasTemplate
{
    /// <summary>
    /// Fills CanvasObjects here because the property has no initializer, so the set is never null
    /// on a new template.
    /// </summary>
    public CanvasTemplate()
    {
        CanvasObjects = new HashSet<CanvasObject>();
    }
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";
    public int DisplayIndex { get; set; }
    public bool IsMandatory { get; set; }
    public bool IsInUse { get; set; }
    public bool CanAddRemoveObjects { get; set; }
    public bool IsEditable { get; set; }
    public PageType Type { get; set; }

    [Column("TemplateTypeID"), StringLength(50)]
    public Guid? TemplateTypeId { get; set; }

    [ForeignKey(nameof(TemplateTypeId))]
    public CanvasTemplateType? TemplateType { get; set; }

    /// <summary>
    /// Paired with CanvasObject.Template, so adding an object here and setting that object's
    /// TemplateId describe the same link.
    /// </summary>
    [InverseProperty(nameof(Canvas.CanvasObject.Template))]
    public ICollection<CanvasObject> CanvasObjects { get; set; }
}
