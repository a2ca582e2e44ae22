/*
 * Contract for instruments, instrument names and abbreviations. Instruments can be loaded for one
 * section or for all, and names and abbreviations are saved one at a time or per instrument. It
 * gives the sections each instrument belongs to, and builds lookups from abbreviation to name and
 * from name to abbreviation.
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
    /// <summary>The sections each instrument is a member of, by instrument id.</summary>
    Task<ILookup<Guid, Guid>> GetSectionIdsByInstrumentIdAsync();
    Task<Dictionary<string, string>> GetInstrumentNameByAbbreviations(Guid? sectionId = null, Guid? ensembleId = null);
    Task<Dictionary<string, string>> GetAbbreviationByInstrumentNames(Guid? sectionId = null, Guid? ensembleId = null);
}
