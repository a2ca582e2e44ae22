/*
 * Stores the license JWT and its expiry in the same shared licensing state as the device id. Each
 * call reads the full state and writes back a copy with only the token fields changed. A token
 * counts as present only when the JWT is non-blank and an expiry is set; otherwise loading returns
 * null.
 */
using rallezo.Services.License;
using System;
using System.Threading.Tasks;

namespace rallezo.Services.Mac.Licensing
{
    public sealed class MacLicenseTokenStore : ILicenseTokenStore
    {
        private readonly ILicensingStateStore _stateStore;

        public MacLicenseTokenStore(ILicensingStateStore stateStore)
        {
            _stateStore = stateStore;
        }

        public async Task SaveAsync(string jwt, DateTime expiresUtc)
        {
            Licensing.LicensingState state = await _stateStore.GetAsync();

            Licensing.LicensingState updated =
                state with
                {
                    LicenseJwt = jwt,
                    LicenseExpiresUtc = expiresUtc
                };

            await _stateStore.SaveAsync(updated);
        }

        public async Task<(string Jwt, DateTime ExpiresUtc)?> TryLoadAsync()
        {
            Licensing.LicensingState state = await _stateStore.GetAsync();

            if (string.IsNullOrWhiteSpace(state.LicenseJwt) ||
                state.LicenseExpiresUtc == null)
            {
                return null;
            }

            return (state.LicenseJwt, state.LicenseExpiresUtc.Value);
        }

        /// <summary>
        /// Both fields are set to null together, so after a clear TryLoadAsync returns null.
        /// </summary>
        public async Task ClearAsync()
        {
            Licensing.LicensingState state = await _stateStore.GetAsync();

            Licensing.LicensingState updated =
                state with
                {
                    LicenseJwt = null,
                    LicenseExpiresUtc = null
                };

            await _stateStore.SaveAsync(updated);
        }
    }
}
