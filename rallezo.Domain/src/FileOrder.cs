/*
 * A two-value enum: the default zero value is Score, the other is Alphabetical.
 */
namespace rallezo.Domain.Entities;

public enum FileOrder
{
    Score,
    Alphabetical
}
