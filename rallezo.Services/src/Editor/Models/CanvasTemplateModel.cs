/*
 * Describes one page template: its page type, display order and flags, its template type, and the
 * canvas objects placed on it.
 */
using System.Collections.Generic;
using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class CanvasTemplateModel
{
    public System.Guid Id { get; set; }
    public PageType Type { get; set; }
    public string DisplayName { get; set; } = "";
    public int DisplayIndex { get; set; }
    public bool IsMandatory { get; set; }
    public bool IsInUse { get; set; }
    public bool CanAddRemoveObjects { get; set; }
    public bool IsEditable { get; set; }
    public CanvasTemplateTypeModel TemplateType { get; set; } = null;
    /// <summary>
    /// The elements are typed as CanvasObjectModel, so JSON carries each one's discriminator and
    /// restores its concrete model.
    /// </summary>
    public IEnumerable<CanvasObjectModel> CanvasObjects { get; set; } = System.Array.Empty<CanvasObjectModel>();
}
