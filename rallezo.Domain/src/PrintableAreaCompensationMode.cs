/*
 * Two-value switch that turns printable-area compensation off or on.
 */
namespace rallezo.Domain.Entities
{
    public enum PrintableAreaCompensationMode
    {
        None,
        Compensate
    }
}
