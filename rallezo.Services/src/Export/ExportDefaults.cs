/*
 * Stores the export protection defaults as nine separate boolean settings, one key per value, and
 * rebuilds them when read. The static ReadAsync fetches each key through the private helper, which
 * uses the matching Initial value when a key is absent. A store with only some keys saved
 * therefore yields a mix of stored and factory values. SaveAsync writes all nine keys, so after
 * one save every later read ignores Initial. The key strings must match exactly between reading
 * and saving, or a read silently returns the factory value.
 */
using System.Threading.Tasks;

namespace rallezo.Services.Export;

/// <summary>
/// The export-behavior and security defaults kept in the settings store:
/// whether a new export is password-protected, and the permissions it
/// carries.
/// </summary>
/// <param name="PasswordToOpen">Whether new exports should demand a document password to be opened.</param>
/// <param name="Restrict">Whether new exports should be restricted by the document permission settings.</param>
/// <param name="Permissions">The permissions new exports should carry.</param>
public sealed record ExportDefaults(
    bool PasswordToOpen,
    bool Restrict,
    ExportPermissions Permissions)
{
    /// <summary>
    /// The factory defaults.
    /// </summary>
    public static readonly ExportDefaults Initial = new(
        PasswordToOpen: false,
        Restrict: false,
        Permissions: new ExportPermissions(
            Print: true,
            HighQualityPrint: true,
            FillForms: true,
            Modify: false,
            Copy: false,
            Annotate: false,
            Assemble: false));

    /// <summary>
    /// Reads the defaults from the settings store, falling back to the
    /// factory defaults where no value is stored.
    /// </summary>
    public static async Task<ExportDefaults> ReadAsync(Settings.ISettingsService settings)
    {
        // Fallbacks come from Initial.Permissions, not from the ExportPermissions parameter
        // defaults, though the two currently agree: Print, HighQualityPrint and FillForms are true
        // and the rest false.
        var permissions = Initial.Permissions;
        // The awaits run one after another in argument order, so the store is queried one key at a
        // time.
        return new ExportDefaults(
            PasswordToOpen: await ReadAsync(settings, "ExportSettings.PasswordToOpen", Initial.PasswordToOpen),
            Restrict: await ReadAsync(settings, "ExportSettings.Restrict", Initial.Restrict),
            Permissions: new ExportPermissions(
                Print: await ReadAsync(settings, "ExportSettings.PermitPrint", permissions.Print),
                HighQualityPrint: await ReadAsync(settings, "ExportSettings.PermitHighQualityPrint", permissions.HighQualityPrint),
                FillForms: await ReadAsync(settings, "ExportSettings.PermitFillForms", permissions.FillForms),
                Modify: await ReadAsync(settings, "ExportSettings.PermitModify", permissions.Modify),
                Copy: await ReadAsync(settings, "ExportSettings.PermitCopy", permissions.Copy),
                Annotate: await ReadAsync(settings, "ExportSettings.PermitAnnotate", permissions.Annotate),
                Assemble: await ReadAsync(settings, "ExportSettings.PermitAssemble", permissions.Assemble)));
    }

    /// <summary>Writes the defaults into the settings store.</summary>
    public async Task SaveAsync(Settings.ISettingsService settings)
    {
        // Writes are sequential and not grouped, so if one throws, the earlier keys keep their new
        // values and the later ones their old values, and the next read combines both.
        await settings.UpdateSettingAsync("ExportSettings.PasswordToOpen", PasswordToOpen);
        await settings.UpdateSettingAsync("ExportSettings.Restrict", Restrict);
        await settings.UpdateSettingAsync("ExportSettings.PermitPrint", Permissions.Print);
        await settings.UpdateSettingAsync("ExportSettings.PermitHighQualityPrint", Permissions.HighQualityPrint);
        await settings.UpdateSettingAsync("ExportSettings.PermitFillForms", Permissions.FillForms);
        await settings.UpdateSettingAsync("ExportSettings.PermitModify", Permissions.Modify);
        await settings.UpdateSettingAsync("ExportSettings.PermitCopy", Permissions.Copy);
        await settings.UpdateSettingAsync("ExportSettings.PermitAnnotate", Permissions.Annotate);
        await settings.UpdateSettingAsync("ExportSettings.PermitAssemble", Permissions.Assemble);
    }

    /// <summary>
    /// Checking for the key first lets a stored false survive instead of being replaced by the
    /// fallback; for example, PermitPrint stored as false reads as false although Initial has true.
    /// </summary>
    private static async Task<bool> ReadAsync(Settings.ISettingsService settings, string name, bool initial)
        => await settings.HasSettingAsync(name)
            ? await settings.ReadSettingAsync<bool>(name)
            : initial;
}
