/*
 * Print settings and printer contract: papers, paper uses, section print settings and print
 * configurations each have load and save members, alongside printer lookups and pre-print
 * validation.
 */
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Results;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Printing
{
    public interface IPrintService
	{
		Task<IEnumerable<PaperModel>> LoadPapersAsync(bool inUseOnly = false);
        Task<IEnumerable<PaperUseModel>> LoadPaperUsesAsync();
        /// <summary>
        /// The half and double size lookups take a paper id and may return null, so callers must
        /// check.
        /// </summary>
        Task<PaperModel?> GetHalfSizePaper(Guid id);
        Task<PaperModel?> GetDoubleSizePaper(Guid id);
        Task<PaperModel?> GetPaperByDimensions(double? widthMm, double? heightMm);
        Task SavePaperUsesAsync(IEnumerable<PaperUseModel> paperUseModels);
        Task<IEnumerable<SectionPrintModel>> LoadSectionPrintSettingsAsync();
        Task SaveSectionPrintSettingsAsync(IEnumerable<SectionPrintModel> sectionPrintModels);
        /// <summary>
        /// Returns a sequence for one section id, not a single model.
        /// </summary>
        Task<IEnumerable<SectionPrintModel>> GetSectionPrintSettingsBySectionIdAsync(Guid sectionId);
        /// <summary>
        /// The section's settings with its per-part overrides applied for the given parts.
        /// </summary>
        Task<SectionPrintModel?> GetPartPrintSettingsAsync(Guid sectionId, IReadOnlyList<PrintablePart> parts);
        Task<IEnumerable<PrintTypeModel>> LoadPrintConfigurationsAsync();
        Task SavePrintConfigurationsAsync(IEnumerable<PrintTypeModel> printTypeModels);
        /// <summary>
        /// Printer names may themselves be null in the returned sequence.
        /// </summary>
        Task<IEnumerable<string?>> GetInstalledPrinters();
        Task<string?> GetDefaultPrinter();
        string? GetPrinterName(IPaper paperModel, PrintType printType);
        /// <summary>
        /// EmptyResult carries no payload: only the ServiceResult outcome matters.
        /// </summary>
        Task<ServiceResult<EmptyResult>> ValidatePrintRunSettings(ICollection<FileModel> files);
        void SavePrintSettingsMetadataToFiles(IEnumerable<FileModel> files);
        Task OpenPrintSettingsAsync(PrintTypeModel printTypeModel);
        bool IsPrintSettingValid(PrintTypeModel printTypeModel);
        Task<PrintSettingsModel> GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType);
    }

    public interface IPrintService<TSettings> : IPrintService
    where TSettings : PrintSettingsModel
    {
        /// <summary>
        /// Same name and parameters as the base method but a narrower return type, so it hides that
        /// method; an implementing class supplies both, one of them as an explicit interface
        /// implementation.
        /// </summary>
        Task<TSettings> GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType);
    }
}
