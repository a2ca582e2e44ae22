/*
 * Async store for a device Guid, with get-or-create and clear.
 */
using System;
using System.Threading.Tasks;

namespace rallezo.Services.License;

public interface IDeviceIdStore
{
    Task<Guid> GetOrCreateAsync();
    Task ClearAsync();
}
