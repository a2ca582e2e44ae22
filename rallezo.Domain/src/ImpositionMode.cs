/*
 * A two-value enum: DriverManaged is the default zero value, the other is ApplicationManaged.
 */
namespace rallezo.Domain.Entities;

public enum ImpositionMode
{
    DriverManaged,
    ApplicationManaged
}
