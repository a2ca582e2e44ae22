/*
 * Keeps a copy of the signed-in user in the settings store so it can be read back when the server
 * cannot be reached. SaveAsync writes one setting per profile field under a fixed
 * "UserCacheSettings." key. TryLoadAsync reads those keys back into a UserModel, and ClearAsync
 * overwrites them with empty values. The UserId key alone decides whether a cached user exists.
 */
using rallezo.Services.Settings;
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public sealed class SettingsUserCache : IUserCache
{
    /// <summary>
    /// All cached data lives in the settings service; this class holds nothing else.
    /// </summary>
    private readonly ISettingsService _settings;

    public SettingsUserCache(ISettingsService settings) => _settings = settings;

    /// <summary>
    /// Writes run one at a time. If one throws, earlier keys are already updated and later ones
    /// keep their old values; UserService catches and logs such failures.
    /// </summary>
    public async Task SaveAsync(UserModel user, CancellationToken ct = default)
    {
        // Write each property under a stable key
        await _settings.UpdateSettingAsync<Guid?>("UserCacheSettings.UserId",             user.Id);
        await _settings.UpdateSettingAsync("UserCacheSettings.ProfileSubmittedByUser",    user.ProfileSubmittedByUser);
        // Null text fields are stored as empty strings, so a user saved with a null FirstName
        // loads back with an empty one, not null.
        await _settings.UpdateSettingAsync("UserCacheSettings.FirstName",                 user.FirstName ?? "");
        await _settings.UpdateSettingAsync("UserCacheSettings.LastName",                  user.LastName ?? "");
        await _settings.UpdateSettingAsync("UserCacheSettings.Phone",                     user.Phone ?? "");
        await _settings.UpdateSettingAsync("UserCacheSettings.Email",                     user.Email ?? "");
        await _settings.UpdateSettingAsync("UserCacheSettings.PreferredName",             user.PreferredName ?? "");
        await _settings.UpdateSettingAsync("UserCacheSettings.Company",                   user.Company ?? "");
        // Stamped with the current UTC time on each save; TryLoadAsync does not read it back.
        await _settings.UpdateSettingAsync<DateTime?>("UserCacheSettings.LastUpdatedUtc", DateTime.UtcNow);
    }

    public async Task<UserModel?> TryLoadAsync(CancellationToken ct = default)
    {
        Guid? id = await _settings.ReadSettingAsync<Guid?>("UserCacheSettings.UserId");
        // A null id or Guid.Empty means nothing is cached. After ClearAsync writes null here, this
        // returns null without reading any other key.
        if (id == null || id == Guid.Empty) return null;

        bool profileSubmitted =
            await _settings.ReadSettingAsync<bool>("UserCacheSettings.ProfileSubmittedByUser");

        // Each value is whatever the settings service returns for that key; no default is applied
        // here.
        string firstName      = await _settings.ReadSettingAsync<string>("UserCacheSettings.FirstName");
        string lastName       = await _settings.ReadSettingAsync<string>("UserCacheSettings.LastName");
        string phone          = await _settings.ReadSettingAsync<string>("UserCacheSettings.Phone");
        string email          = await _settings.ReadSettingAsync<string>("UserCacheSettings.Email");
        string preferredName  = await _settings.ReadSettingAsync<string>("UserCacheSettings.PreferredName");
        string company        = await _settings.ReadSettingAsync<string>("UserCacheSettings.Company");

        // id is non-null because of the check above. The constructor arguments are positional, so
        // this order must match UserModel's constructor: id, first name, last name, phone, email,
        // preferred name, company, profile flag.
        return new UserModel(id!.Value, firstName, lastName, phone, email, preferredName, company, profileSubmitted);
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        // Writing null to UserId is what makes TryLoadAsync report no user; the remaining lines
        // only blank the stored values.
        await _settings.UpdateSettingAsync<Guid?>("UserCacheSettings.UserId",              null!);
        await _settings.UpdateSettingAsync("UserCacheSettings.ProfileSubmittedByUser",     false);
        await _settings.UpdateSettingAsync("UserCacheSettings.FirstName",                  "");
        await _settings.UpdateSettingAsync("UserCacheSettings.LastName",                   "");
        await _settings.UpdateSettingAsync("UserCacheSettings.Phone",                      "");
        await _settings.UpdateSettingAsync("UserCacheSettings.Email",                      "");
        await _settings.UpdateSettingAsync("UserCacheSettings.PreferredName",              "");
        await _settings.UpdateSettingAsync("UserCacheSettings.Company",                    "");
        await _settings.UpdateSettingAsync<DateTime?>("UserCacheSettings.LastUpdatedUtc",  null!);
    }
}
