/*
 * Manages ensembles as records with one name per supported culture, plus the single default
 * marker. Creation and duplication take the new id from the caller, so the caller knows the id
 * before the call returns. Every call is asynchronous and accepts a cancellation token.
 */
using rallezo.Services.Ensembles.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.Ensembles
{
    /// <summary>CRUD for ensembles and the default-ensemble flag. Destructive calls fail
    /// (throw) with a localisable code when refused (last ensemble / default deletion, blank
    /// or clashing name); the error message is the code id.</summary>
    public interface IEnsembleService
    {
        /// <summary>The picker list (id + name in the user's language), ordered by name.</summary>
        Task<IReadOnlyList<EnsembleModel>> GetEnsemblesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns one id, that of the ensemble marked default; SetDefaultEnsembleAsync changes
        /// which ensemble that is.
        /// </summary>
        Task<Guid> GetDefaultEnsembleIdAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns fuller EnsembleDetails records than GetEnsemblesAsync; no ordering is declared
        /// for them.
        /// </summary>
        Task<IReadOnlyList<EnsembleDetails>> GetEnsembleDetailsAsync(CancellationToken cancellationToken = default);

        /// <summary>Creates an ensemble with the supplied names (one per supported culture) and the
        /// factory-default file naming profile, and artifacts per the ensemble service policy.</summary>
        Task CreateEnsembleAsync(Guid id, IReadOnlyDictionary<string, string> names, CancellationToken cancellationToken = default);

        /// <summary>Copies an ensemble (artifacts after the ensemble service policy),
        /// named by the supplied per-culture names; copies the naming profile.</summary>
        Task DuplicateEnsembleAsync(Guid sourceId, Guid copyId, IReadOnlyDictionary<string, string> names,
            CancellationToken cancellationToken = default);

        /// <summary>Updates all names (one per supported culture; each must be non-blank and unique).</summary>
        Task RenameEnsembleAsync(Guid id, IReadOnlyDictionary<string, string> names, CancellationToken cancellationToken = default);

        /// <summary>
        /// Callers should catch the exception and read its message as the code id; to remove the
        /// default ensemble, first move the default to another one.
        /// </summary>
        Task DeleteEnsembleAsync(Guid id, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes an existing ensemble id; afterwards GetDefaultEnsembleIdAsync returns that id.
        /// </summary>
        Task SetDefaultEnsembleAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
