/*
 * Inserts or updates one named setting during import. It looks the row up by name, builds and adds
 * a new one when none exists, and otherwise overwrites the type name and serialized data of the
 * existing row.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Importing;

internal static partial class SettingsImportSettingWriter
{
    public static async Task UpsertAsync<T>(ApplicationDbContext context, string name, T value, CancellationToken cancellationToken = default)
    {
        var setting = await context.Settings
            .SingleOrDefaultAsync(item => item.Name == name, cancellationToken);
        
        // Changes are only tracked on the context and nothing is saved here, so the caller must
        // call SaveChangesAsync; SingleOrDefaultAsync throws if two settings share the name.
        if (setting is null)
        {
            setting = new Setting
            {
                Name = name,
                Type = typeof(T).FullName ?? typeof(T).Name,
                Data = Serialize(value)
            };
            context.Settings.Add(setting);
        }
        else
        {
            setting.Type = typeof(T).FullName ?? typeof(T).Name;
            setting.Data = Serialize(value);
        }
    }

    /// <summary>
    /// Writes the value in the form SettingsService reads back: an enum as its integer, a string
    /// as it is, a bool as True or False, and anything else as JSON.
    /// </summary>
    private static string Serialize<T>(T value) => value switch
    {
        Enum enumValue => Convert.ToInt32(enumValue, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        string text => text,
        bool flag => flag.ToString(),
        _ => JsonSerializer.Serialize(value)
    };
}
