using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;

namespace rallezo.Services.Mac.Printing;

/// <summary>
/// Combines the generic print service, typed with macOS settings, with the non-generic one.
/// </summary>
public interface IMacPrintService : IPrintService<MacPrintSettingsModel>, IPrintService
{
}
