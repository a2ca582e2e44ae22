/*
 * Gives this machine a stable device Guid kept inside the shared licensing state, creating and
 * saving one on the first request. Both methods read the whole state, change only DeviceId with a
 * with-expression and save it back, so the license token fields in the same state are carried
 * over.
 */
using rallezo.Services.License;
using System;
using System.Threading.Tasks;

namespace rallezo.Services.Mac.Licensing
{
    public sealed class MacDeviceIdStore : IDeviceIdStore
    {
        private readonly ILicensingStateStore _stateStore;

        public MacDeviceIdStore(ILicensingStateStore stateStore)
        {
            _stateStore = stateStore;
        }

        public async Task<Guid> GetOrCreateAsync()
        {
            Licensing.LicensingState state = await _stateStore.GetAsync();

            if (state.DeviceId.HasValue)
            {
                return state.DeviceId.Value;
            }

            Guid created = Guid.NewGuid();

            Licensing.LicensingState updated =
                state with
                {
                    DeviceId = created
                };

            await _stateStore.SaveAsync(updated);

            return created;
        }

        /// <summary>
        /// After clearing, the next GetOrCreateAsync call creates and saves a fresh Guid.
        /// </summary>
        public async Task ClearAsync()
        {
            Licensing.LicensingState state = await _stateStore.GetAsync();

            Licensing.LicensingState updated =
                state with
                {
                    DeviceId = null
                };

            await _stateStore.SaveAsync(updated);
        }
    }
}
