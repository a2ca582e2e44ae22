/*
 * Stores typed settings by string name, with create, read, update, delete and existence checks.
 * Reads come in async and sync forms and return a nullable T.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Settings;
public interface ISettingsService
    {
    Task<bool> HasSettingAsync(string name);
    Task CreateSettingAsync<T>(string name, T data);
    Task CreateSettingIfNotInDatabaseAsync<T>(string name, T data);
    Task DeleteSettingAsync(string name);
    Task<T?> ReadSettingAsync<T>(string name);
    T? ReadSetting<T>(string name);
    Task UpdateSettingAsync<T>(string name, T data);
    /// <summary>
    /// Takes an old and a new key, a map from old values to new ones, and a default for the new
    /// key; N is constrained to notnull.
    /// </summary>
    Task MigrateOrCreateSettingAsync<O, N>(string oldName, string newName,
        Dictionary<O, N> valueMapper, N newDefaultValue)
        where N : notnull;

    }
