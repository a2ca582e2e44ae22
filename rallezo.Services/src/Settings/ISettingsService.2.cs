/*
 * Named settings store with typed generic create, read, update and delete; ReadSetting is the only
 * synchronous member.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Settings
{
    public interface ISettingsService
	{
        Task<bool> HasSettingAsync(string name);
        Task CreateSettingAsync<T>(string name, T data);
        Task CreateSettingIfNotInDatabaseAsync<T>(string name, T data);
        Task DeleteSettingAsync(string name);
        Task<T> ReadSettingAsync<T>(string name);
        T ReadSetting<T>(string name);
        Task UpdateSettingAsync<T>(string name, T data);
        /// <summary>
        /// The Dictionary maps old-type values to new-type ones; newDefaultValue is of the new type
        /// N.
        /// </summary>
        Task MigrateOrCreateSettingAsync<O, N>(string oldName, string newName, Dictionary<O, N> valueMapper, N newDefaultValue);
    }
}
