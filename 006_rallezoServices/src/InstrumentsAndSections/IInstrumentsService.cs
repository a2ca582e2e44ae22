/*
 * Contract for instruments, instrument names and abbreviations. Instruments can be loaded for one
 * section or for all, and names and abbreviations are saved one at a time or per instrument. An
 * abbreviation or instrument name can be mapped back to a section id, which may be null. The
 * service also builds lookups from abbreviation to name and from name to abbreviation.
 */
using rallezo.Services.InstrumentsAndSections.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.InstrumentsAndSections;

public interface IInstrumentsService
{
    IEnumerable<InstrumentAbbreviationModel> GetAbbreviations();
    IEnumerable<InstrumentAbbreviationModel> GetAbbreviationsBySectionId(Guid sectionId);
    Task SaveAbbreviationsAsync(IEnumerable<InstrumentAbbreviationModel> abbreviationModels, Guid instrumentId);
    Task SaveAbbreviationAsync(InstrumentAbbreviationModel abbreviationModel);
    Task SaveInstrumentNamesAsync(IEnumerable<InstrumentNameModel> instrumentNameModels, Guid instrumentId);
    Task SaveInstrumentNameAsync(InstrumentNameModel instrumentNameModel);
    Task<IEnumerable<InstrumentModel>> LoadInstrumentsAsync(Guid? sectionId = null);
    Task SaveInstrumentsAsync(IEnumerable<InstrumentModel> instrumentModels);
    /// <summary>
    /// Synchronous, unlike the loading and saving members around it.
    /// </summary>
    int GetMaxInstrumentDisplayIndex();
    Task<Guid?> GetSectionIdByAbbreviationOrInstrumentName(string abbreviationOrInstrumentName);
    Task<Dictionary<string, string>> GetInstrumentNameByAbbreviations();
    Task<Dictionary<string, string>> GetAbbreviationByInstrumentNames();
}
