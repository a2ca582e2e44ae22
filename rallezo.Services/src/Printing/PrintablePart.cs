/*
 * Holds one printable part; NumberOnly builds a part with only a number, no designation, and a
 * one-item instrument list.
 */
using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.Printing;

public sealed record PrintablePart(
    int? PartNumber,
    PartDesignation Designation,
    IReadOnlyList<Guid> InstrumentIds,
    int SectionPartPosition = 0)
{
    public static PrintablePart NumberOnly(int? partNumber) => new(partNumber, PartDesignation.None, [global::System.Guid.Empty]);
}
