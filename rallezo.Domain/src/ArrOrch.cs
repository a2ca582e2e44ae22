/*
 * Choices for ArrOrch; every member but Complete carries display text in a Description attribute.
 */
using System.ComponentModel;

namespace rallezo.Domain.Entities;

public enum ArrOrch
{
    Complete,
    [Description("No Arranger")]
    NoArr,
    [Description("No Orchestra")]
    NoOrch,
    [Description("No Arr/Orch")]
    NoArrOrch
}
