/*
 * Runs every settings write through one static semaphore and chooses between update and create by
 * whether the key already exists. Failures are logged and swallowed, so callers never see an
 * exception from a save.
 */
using Microsoft.Extensions.Logging;

using rallezo.Services.Settings;

namespace rallezo.Utilities;

/// <summary>
/// Writes one setting's value: there being none yet is what decides creating it. <see cref="OneAtATime"/> is shared by every class
/// writing settings through here, so that no two saves reach the settings service at once.
///
/// A <b>SemaphoreSlim</b> rather than a lock, so saves can be awaited - Release runs in a finally: a write that throws
/// before it would otherwise hold up every following save for good.
/// </summary>
public static class SettingSaves
{
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    public static async Task SaveAsync<T>(ISettingsService settingsService, ILogger logger, string key, T value)
    {
        await OneAtATime.WaitAsync();

        try
        {
            // The existence check and the write both happen while the semaphore is held. As a
            // result, two saves of a new key made through here cannot both take the create path.
            if (await settingsService.HasSettingAsync(key) is true)
                await settingsService.UpdateSettingAsync(key, value);
            else
                await settingsService.CreateSettingAsync(key, value);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Could not save {Key}.", key);
        }
        finally
        {
            OneAtATime.Release();
        }
    }
}
