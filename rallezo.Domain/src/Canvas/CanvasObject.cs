/*
 * Abstract base for every annotation placed on a printed page: a millimetre offset from an anchor,
 * which pages and files it applies to, and an optional owning template. The protected constructor
 * means only subclasses are created.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities.Canvas;

public abstract class CanvasObject
{
    [Key] public Guid Id { get; set; }

    public double RelativeXMm { get; set; }
    public double RelativeYMm { get; set; }

    public PageLocation PositionAnchor { get; set; }

    /// <summary>
    /// New objects go on the first page only unless set otherwise.
    /// </summary>
    public PagesToAddTo PagesToAddTo { get; set; } = PagesToAddTo.FirstPage;

    public FileScope FileScope { get; set; }

    public bool IsButtonDefault { get; set; }

    [Column("TemplateID"), StringLength(50)]
    public Guid? TemplateId { get; set; }

    [ForeignKey(nameof(TemplateId))]
    public CanvasTemplate? Template { get; set; }

    protected CanvasObject() { }
}
