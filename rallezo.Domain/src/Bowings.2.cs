/*
 * A two-value enum: a default-initialized value is Unbowed, and Bowed is one.
 */
namespace rallezo.Domain.Entities;

public enum Bowings
{
    Unbowed,
    Bowed
}
