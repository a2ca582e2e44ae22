/*
 * A persisted template that groups canvas objects and carries a display order, mandatory, in-use
 * and edit flags, and a page type. CanvasObjects is the inverse of CanvasObject.Template, so it
 * holds the objects whose TemplateId points at this template. Objects with a null TemplateId
 * belong to no template's collection.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities.Canvas;

public class CanvasTemplate
{
    public CanvasTemplate()
    {
        // Starts with an empty set so objects can be added before the entity is saved or loaded.
        CanvasObjects = new HashSet<CanvasObject>();
    }

    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";           // e.g. "No page numbers"
    public int DisplayIndex { get; set; }    // e.g. 0
    public bool IsMandatory { get; set; }                   // e.g. true
    public bool IsInUse { get; set; }                       // e.g. true
    public bool CanAddRemoveObjects { get; set; }           // e.g. false
    public bool IsEditable { get; set; }                    // e.g. false
    public PageType Type { get; set; }                      // e.g. FirstPageTransition

    /// <summary>
    /// This key is nullable, so a template may have no type row.
    /// </summary>
    [Column("TemplateTypeID")]
    [StringLength(50)]
    public Guid? TemplateTypeId { get; set; }

    [ForeignKey("TemplateTypeId")]
    public CanvasTemplateType TemplateType { get; set; }

    [InverseProperty("Template")]
    public ICollection<CanvasObject> CanvasObjects { get; set; }
}
