/*
 * Ways of joining an instrument name with a word for combined parts; each Description shows the
 * resulting text for one example name.
 */
using System.ComponentModel;

namespace rallezo.Domain.Entities;

public enum CombinedPartNameStyle
{
    [Description("Viola Parts")]
    CombinedPartPlural,
    [Description("Viola.Parts")]
    CombinedPartDot,
    [Description("Viola + Parts")]
    CombinedPartPlus,
    [Description("Viola, Parts")]
    CombinedPartComma
}
