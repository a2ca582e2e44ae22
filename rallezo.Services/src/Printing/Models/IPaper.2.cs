/*
 * Paper contract: only the millimetre sizes, name, kind, type and id have setters; the inch and
 * PDF-unit sizes are read-only.
 */
using rallezo.Domain.Entities;
using System;

namespace rallezo.Services.Printing.Models
{
    public interface IPaper
    {
        Guid Id { get; set; }
        double HeightInches { get; }
        double HeightMillimeters { get; set; }
        double HeightPdfUnits { get; }
        string? Name { get; set; }
        PaperKind PaperKind { get; set; }
        PaperType PaperType { get; set; }
        double WidthInches { get; }
        double WidthMillimeters { get; set; }
        double WidthPdfUnits { get; }

        /// <summary>
        /// Redeclares Equals as an interface member.
        /// </summary>
        bool Equals(object? obj);
    }
}
