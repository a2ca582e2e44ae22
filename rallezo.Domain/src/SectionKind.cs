/*
 * Holds a single section kind, Instrument, whose underlying value is 0.
 */
namespace rallezo.Domain.Entities;

public enum SectionKind
{
    Instrument
}
