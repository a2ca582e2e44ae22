using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities.Canvas;

/// <summary>
/// Base of every stamp placed on a page; offsets are in millimetres relative to PositionAnchor.
/// </summary>
public abstract class CanvasObject
{
    [Key]
    public Guid Id { get; set; }
    public double RelativeXMm { get; set; }
    public double RelativeYMm { get; set; }
    public PageLocation PositionAnchor { get; set; }
    /// <summary>
    /// New objects appear on the first page only unless set otherwise.
    /// </summary>
    public PagesToAddTo PagesToAddTo { get; set; } = PagesToAddTo.FirstPage;
    public FileScope FileScope { get; set; }

    /// <summary>
    /// In the actual <see cref="CanvasObject"/> entities between <see cref="CanvasTemplate"/> images, if <see cref="IsButtonDefault"/> is true it means that this template uses the default image for <see cref="ImageCanvasObject"/>
    /// </summary>
    public bool IsButtonDefault { get; set; }

    // Link this object to a specific template
    [Column("TemplateID")]
    [StringLength(50)]
    public Guid? TemplateId { get; set; } // nullable == global for its FileScope

    [ForeignKey("TemplateId")]
    public CanvasTemplate? Template { get; set; }
}
