namespace rallezo.Services.SettingsExchange.Models;

/// <summary>
/// The content domains the settings-exchange module can serialise.
/// </summary>
public enum SettingsPackageContentType
{
    /// <summary>
    /// Explicit values suggest these may be persisted or serialised as numbers, so renumbering or
    /// reordering could misread existing packages.
    /// </summary>
    FileNaming = 0,
    Instrumentation = 1,
    Integrations = 2,
    Pagination = 3,
    InstrumentsAndSections = 4,
    Printing = 5,
    PageTemplates = 6,
}
