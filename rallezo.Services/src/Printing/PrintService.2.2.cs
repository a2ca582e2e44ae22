/*
 * Adds a settings type parameter to the print service, so that subclasses return their own
 * PrintSettingsModel subtype from a single core method. Both the untyped base override and the
 * typed interface method delegate to that core method.
 */
using System.Threading.Tasks;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Metadata;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Task = System.Threading.Tasks.Task;

namespace rallezo.Services.Printing
{
    /// <summary>
    /// Printing Service
    /// </summary>
    public abstract class PrintService<TSettings> : PrintService, IPrintService<TSettings>
        where TSettings : PrintSettingsModel
    {
        public PrintService(IDbContextFactory<ApplicationDbContext> contextFactory, ISettingsService settingsService, ILogger<PrintService> logger, IMetadataService metadataService)
            : base(contextFactory, settingsService, logger, metadataService) { }

        #region Add & get a strongly-typed PrintSettingsModel

        /// <summary>
        /// Sealed, so subclasses cannot make the untyped path behave differently from the typed
        /// one; the typed result is only upcast to PrintSettingsModel.
        /// </summary>
        public sealed override async Task<PrintSettingsModel> GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType)
            => (PrintSettingsModel)await GetSinglePrinterModeSettingsCore(paperModel, printType);

        protected abstract Task<TSettings> GetSinglePrinterModeSettingsCore(IPaper paperModel, PrintType printType);

        /// <summary>
        /// This explicit implementation is reached only through an IPrintService&lt;TSettings&gt;
        /// reference.
        /// </summary>
        Task<TSettings> IPrintService<TSettings>.GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType)
            => GetSinglePrinterModeSettingsCore(paperModel, printType);

        #endregion
    }
}
