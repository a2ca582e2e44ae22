/*
 * Kinds of content a settings package holds, each numbered explicitly from zero to six, so
 * reordering the members does not change their values.
 */
namespace rallezo.Services.SettingsExchange.Models;

public enum SettingsPackageContentType
{
    FileNaming       = 0,
    Instrumentation  = 1,
    Integrations     = 2,
    Pagination       = 3,
    InstrumentsAndSections = 4,
    Printing         = 5,
    PageTemplates    = 6
}
