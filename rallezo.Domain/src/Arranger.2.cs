/*
 * A two-value enum: None is the default zero value and Arranger is one.
 */
namespace rallezo.Domain.Entities;

public enum Arranger
{
    None,
    Arranger
}
