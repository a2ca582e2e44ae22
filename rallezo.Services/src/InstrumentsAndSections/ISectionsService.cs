using rallezo.Services.InstrumentsAndSections.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace rallezo.Services.InstrumentsAndSections
{
    /// <summary>
    /// Contract for reading and saving orchestra sections, grouped by instrument family.
    /// </summary>
    public interface ISectionsService
	{
        IEnumerable<FamilyModel> GetFamilies();
        /// <summary>
        /// The sections of one ensemble, or of every ensemble for null, in display order; disabled
        /// sections only when asked for.
        /// </summary>
        IEnumerable<SectionModel> GetSections(Guid? ensembleId = null, bool includeDisabled = false);
        /// <summary>
        /// Returns null when no section has the given id.
        /// </summary>
        Task<SectionModel?> GetSection(Guid sectionId);
        IEnumerable<SectionModel> GetSectionsByFamilyId(Guid familyId);
        IEnumerable<SectionModel> GetSectionsByFamilyName(string familyName);
        Task SaveSections(ObservableCollection<SectionModel> sectionModels);
        Task DeleteSectionAsync(Guid sectionId);
        /// <summary>
        /// Position of the section within the whole orchestra, used for ordering and numbering.
        /// </summary>
        int GetSectionWithinOrchestraIndex(Guid sectionId);
        Task<IEnumerable<string>> GetSectionAbbreviationsBySectionId(Guid sectionId);
    }
}
