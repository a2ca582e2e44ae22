using rallezo.Services.FileNaming.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.FileNaming
{
    /// <summary>
    /// Loads/saves the per-ensemble section naming groups.
    /// </summary>
    public interface ISectionNamingGroupService
    {
        /// <summary>Seeds the factory-default grouping into the catalogue if it is absent.</summary>
        Task InitialiseDefaultsAsync(CancellationToken cancellationToken = default);

        /// <summary>Loads the settings for one ensemble.</summary>
        Task<SectionNamingGroupSettingsData> LoadAsync(Guid ensembleId, CancellationToken cancellationToken = default);

        /// <summary>Saves the settings for one ensemble.</summary>
        Task SaveAsync(Guid ensembleId, SectionNamingGroupSettingsData settings, CancellationToken cancellationToken = default);

        /// <summary>Copies the groups of one ensemble to another.</summary>
        Task CopyGroupsAsync(Guid fromEnsembleId, Guid toEnsembleId, CancellationToken cancellationToken = default);
    }
}
