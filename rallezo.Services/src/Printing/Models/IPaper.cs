/*
 * Describes a paper size with a name, kind, type and identifier. Height and width can be set in
 * millimeters, while the inches and PDF-unit values are read-only.
 */
using System;
using rallezo.Domain.Entities;

namespace rallezo.Services.Printing.Models;

public interface IPaper
{
    Guid    Id              { get; set; }

    double  HeightInches    { get; }

    double  HeightMillimeters { get; set; }

    double  HeightPdfUnits  { get; }

    string Name { get; set; }
    PaperKind PaperKind { get; set; }
    PaperType PaperType { get; set; }
    double WidthInches { get; }
    double WidthMillimeters { get; set; }
    double WidthPdfUnits { get; }

    bool Equals(object? obj);
}
