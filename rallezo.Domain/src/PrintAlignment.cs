/*
 * Chooses where content is placed on the page: centered or anchored at the top-left.
 */
namespace rallezo.Domain.Entities
{
    public enum PrintAlignment
    {
        Center,
        TopLeft
    }
}
