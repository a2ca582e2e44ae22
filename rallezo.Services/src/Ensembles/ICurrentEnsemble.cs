/*
 * Reads and writes the selected ensemble id on this device, with both calls cancellable; Changed
 * carries the new id, so listeners need not call GetIdAsync again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.Ensembles
{
    /// <summary>The local (device) setting recording which ensemble the user has selected.</summary>
    public interface ICurrentEnsemble
    {
        Task<Guid> GetIdAsync(CancellationToken cancellationToken = default);
        Task SetAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>Fired after <see cref="SetAsync"/> changes the current ensemble.</summary>
        event EventHandler<Guid> Changed;
    }
}
