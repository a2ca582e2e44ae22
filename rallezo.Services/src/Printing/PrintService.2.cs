/*
 * Adapts a print service with a typed settings model to the untyped IPrintService surface.
 * Subclasses implement only GetSinglePrinterModeSettingsCore. Both the untyped override and the
 * typed explicit interface method call it, so callers get the same settings whether they hold
 * IPrintService or IPrintService<TSettings>.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Metadata;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.Printing;

public abstract class PrintService<TSettings> : PrintService, IPrintService<TSettings>
	where TSettings : PrintSettingsModel
{
	public PrintService(IDbContextFactory<ApplicationDbContext> contextFactory, ISettingsService settingsService, ILogger<PrintService> logger, IMetadataService metadataService)
		: base(contextFactory, settingsService, logger, metadataService)
	{
	}

	/// <summary>
	/// Sealed so subclasses cannot override it; the typed core result is returned upcast to
	/// PrintSettingsModel.
	/// </summary>
	public sealed override async Task<PrintSettingsModel> GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType)
	{
		return await GetSinglePrinterModeSettingsCore(paperModel, printType);
	}

	protected abstract Task<TSettings> GetSinglePrinterModeSettingsCore(IPaper paperModel, PrintType printType);

	async Task<TSettings> IPrintService<TSettings>.GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType)
	{
		return await GetSinglePrinterModeSettingsCore(paperModel, printType);
	}
}
