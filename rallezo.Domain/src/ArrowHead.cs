/*
 * Arrow head shapes, with ArrowHeadNone as the zero default.
 */
namespace rallezo.Domain.Entities;

public enum ArrowHead
{
    ArrowHeadNone,
    ArrowHeadTriangle,
    ArrowHeadOpen,
    ArrowHeadBar,
    ArrowHeadDot
}
