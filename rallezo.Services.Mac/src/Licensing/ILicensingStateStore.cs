/*
 * Contract for reading, saving and clearing the stored licensing state.
 */
namespace rallezo.Services.Mac.Licensing
{
    public interface ILicensingStateStore
    {
        Task<LicensingState> GetAsync();
        Task SaveAsync(LicensingState state);
        Task ClearAsync();
    }
}
