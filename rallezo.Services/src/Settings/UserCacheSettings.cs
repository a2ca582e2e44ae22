/*
 * Keys for the locally cached user profile: id, whether the profile was submitted by the user,
 * names, email, phone, company and the UTC time of the last update. These are separate from the
 * DiagnosticsSettings keys for the same fields.
 */
namespace rallezo.Services.Settings;

public static class UserCacheSettings
{
    public const string UserId = "UserCacheSettings.UserId";
    public const string ProfileSubmittedByUser = "UserCacheSettings.ProfileSubmittedByUser";
    public const string FirstName = "UserCacheSettings.FirstName";
    public const string LastName = "UserCacheSettings.LastName";
    public const string Email = "UserCacheSettings.Email";
    public const string Phone = "UserCacheSettings.Phone";
    public const string PreferredName = "UserCacheSettings.PreferredName";
    public const string Company = "UserCacheSettings.Company";
    public const string LastUpdatedUtc = "UserCacheSettings.LastUpdatedUtc";
}
