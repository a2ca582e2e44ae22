/*
 * Loads, saves and creates the file naming profile of an ensemble, keyed by ensemble id, with
 * creation copying from another ensemble.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.FileNaming
{
    /// <summary>
    /// Persistence for the naming profile per ensemble.
    /// </summary>
    public interface IFileNamingProfileService
    {
        /// <summary>
        /// Lookup is by ensemble id, not by a profile id.
        /// </summary>
        Task<FileNamingProfileModel> GetForEnsembleAsync(Guid ensembleId, CancellationToken cancellationToken = default);

        /// <summary>
        /// No ensemble id is passed, so the profile model itself must identify what gets saved.
        /// </summary>
        Task SaveAsync(FileNamingProfileModel profile, CancellationToken cancellationToken = default);

        /// <summary>Creates profiles for a new/duplicated ensemble, from the source ensemble's rows (or the factory defaults when none exist for the source).</summary>
        Task CreateForEnsembleAsync(Guid ensembleId, Guid copyFromEnsembleId, CancellationToken cancellationToken = default);
    }
}
