/*
 * Chooses between showing only a number and also showing a total on all items, the first, the
 * last, or both first and last.
 */
namespace rallezo.Domain.Entities
{
    public enum TotalStyle
    {
        NumberOnly,
        TotalOnAll,
        TotalOnFirst,
        TotalOnLast,
        TotalOnFirstAndLast
    }
}
