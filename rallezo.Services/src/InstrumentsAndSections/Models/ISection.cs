/*
 * Section contract: the orchestra position is a settable int index with a read-only string number;
 * Family and InstrumentDoublings may be null.
 */
using System;

namespace rallezo.Services.InstrumentsAndSections.Models
{
    public interface ISection
	{
        Guid Id { get; set; }
        int NumberOfPlayersInSection { get; set; }
        string? InstrumentDoublings { get; set; }
        int SectionWithinOrchestraIndex { get; set; }
        string SectionWithinOrchestraNumber { get; }
        FamilyModel? Family { get; set; }
        int SectionDisplayIndex { get; set; }
    }
}
