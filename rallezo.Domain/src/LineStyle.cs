/*
 * Three line patterns, solid, dashed and dotted, numbered 0, 1 and 2.
 */
namespace rallezo.Domain.Entities;

public enum LineStyle
{
    Solid,
    Dashed,
    Dotted
}
