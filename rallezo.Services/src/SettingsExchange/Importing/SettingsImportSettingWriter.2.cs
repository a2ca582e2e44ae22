/*
 * Inserts or updates a named setting row, storing the serialised value together with its type
 * name. Changes are only tracked on the given context, so the caller must save them.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Importing;

internal static partial class SettingsImportSettingWriter
{
    public static async Task UpsertAsync<T>(
        ApplicationDbContext context,
        string name,
        T value,
        CancellationToken cancellationToken = default)
    {
        // SingleOrDefaultAsync throws if more than one setting has this name.
        var setting = await context.Settings.SingleOrDefaultAsync(item => item.Name == name, cancellationToken);
        if (setting is null)
        {
            setting = new Setting
            {
                Name = name,
                Type = typeof(T).FullName ?? typeof(T).Name,
                Data = Serialize(value)
            };

            context.Settings.Add(setting);
            return;
        }

        // An existing row is updated in place, and its type is replaced too, so writing a value of
        // a different type under the same name changes the stored type.
        setting.Type = typeof(T).FullName ?? typeof(T).Name;
        setting.Data = Serialize(value);
    }
}
