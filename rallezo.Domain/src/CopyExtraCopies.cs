/*
 * Whether extra copies get a letter suffix or continue the numbering.
 */
using System.ComponentModel;

namespace rallezo.Domain.Entities;

public enum CopyExtraCopies
{
    [Description("Add a Letter Suffix")]
    CopyExtraSuffix,
    [Description("Continue Numbering")]
    CopyExtraContinue
}
