/*
 * Model of a canvas template: its display name and order, its flags for use, editing and object
 * changes, its page type, an optional template type, and the canvas objects it holds.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class CanvasTemplateModel
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";
    public int DisplayIndex { get; set; }
    public bool IsMandatory { get; set; }
    public bool IsInUse { get; set; }
    public bool CanAddRemoveObjects { get; set; }
    public bool IsEditable { get; set; }
    public PageType Type { get; set; }
    public CanvasTemplateTypeModel? TemplateType { get; set; }
    /// <summary>
    /// Starts as an empty collection, so code reading it needs no null check.
    /// </summary>
    public IEnumerable<CanvasObjectModel> CanvasObjects { get; set; } = [];
}
