/*
 * Values are set explicitly to 0 through 3, so reordering the members does not change their
 * underlying integers.
 */
namespace rallezo.Domain.Entities
{
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Justify = 3
    }
}
