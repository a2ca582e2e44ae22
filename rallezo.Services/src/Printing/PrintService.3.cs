/*
 * Stores and reads the paper catalogue, the default print settings for each section and the
 * per-paper print configurations through EF Core, and checks a print run against them before
 * printing. Every database method opens its own context from the factory and disposes it when the
 * method ends, projecting entities into models inside the query. ValidatePrintRunSettings loads
 * all configurations and the stored single-printer name once. For each selected file it then runs
 * the common preconditions, checks the main print type's configuration and checks the extra
 * configurations that Accordion, Roll, Booklet and TwoUp need. The single-printer usability check
 * and single-printer settings are left to subclasses.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Results;
using rallezo.Services.Settings;

// ReSharper disable once CheckNamespace
namespace rallezo.Services.Printing;

/// <summary>
/// Abstract because single-printer usability and settings depend on the platform; subclasses supply
/// IsSinglePrinterConfigurationUsable and GetSinglePrinterModeSettings.
/// </summary>
public abstract class PrintService : IPrintService
{
    /// <summary>
    /// Used to create a fresh context per call, so no tracked entities are shared between methods
    /// or calls.
    /// </summary>
    protected readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    protected readonly ILogger<PrintService> _logger;
    protected readonly ISettingsService _settingsService;
    protected readonly IMetadataService _metadataService;

    public PrintService(IDbContextFactory<ApplicationDbContext> contextFactory,
        ISettingsService settingsService,
        ILogger<PrintService> logger,
        IMetadataService metadataService)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _settingsService = settingsService;
        _metadataService = metadataService;
    }

    /// <summary>
    /// When inUseOnly is true, a paper is kept only if at least one of its five use flags is set.
    /// The result is ordered by name either way.
    /// </summary>
    public async Task<IEnumerable<PaperModel>> LoadPapersAsync(bool inUseOnly = false)
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        IQueryable<PaperUse> papers = context.Papers.AsQueryable();

        if (inUseOnly)
        {
            papers = papers.Where(p => p.Single || p.DoubleLong || p.DoubleShort || p.TwoUp || p.Booklet);
        }

        // ToArrayAsync materialises the rows while the context is still alive; the context is
        // disposed as soon as the method returns.
        return await papers
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = (PaperKind)p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .OrderBy(p => p.Name)
            .ToArrayAsync();
    }

    /// <summary>
    /// Same projection as LoadPapersAsync plus the five use flags, with no filtering, for editing
    /// paper uses.
    /// </summary>
    public async Task<IEnumerable<PaperUseModel>> LoadPaperUsesAsync()
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();

        return await context.Papers
            .Select(p => new PaperUseModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = (PaperKind)p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                Single = p.Single,
                DoubleLong = p.DoubleLong,
                DoubleShort = p.DoubleShort,
                Booklet = p.Booklet,
                TwoUp = p.TwoUp,
                IsCustom = p.IsCustom
            })
            .OrderBy(p => p.Name)
            .ToArrayAsync();
    }

    /// <summary>
    /// Finds the paper made by halving the source across its height: its height must equal the
    /// source width exactly, and its width must be within the tolerance of half the source height.
    /// For a 297 x 420 source, a 210 x 297 paper matches because 420 / 2 = 210. Returns null if the
    /// id is unknown or nothing matches.
    /// </summary>
    public async Task<PaperModel?> GetHalfSizePaper(Guid id)
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        var paperSize = await context.Papers
            .Where(p => p.Id == id)
            .Select(p => new
            {
                p.WidthMm,
                p.HeightMm
            })
            .FirstOrDefaultAsync();

        if (paperSize == null)
        {
            return null;
        }

        // The difference must be strictly below 1, so a candidate exactly 1 mm off half the height
        // is rejected.
        int tolerance = 1;
        // Ordering by the difference makes the closest candidate win when several fall inside the
        // tolerance.
        PaperModel? halfSizePaper = await context.Papers
            .Where(p => p.HeightMm == paperSize.WidthMm && 
                        Math.Abs(p.WidthMm - paperSize.HeightMm / 2) < tolerance)
            .OrderBy(p => Math.Abs(p.WidthMm - paperSize.HeightMm / 2))
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = (PaperKind)p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .FirstOrDefaultAsync();

        return halfSizePaper;
    }

    /// <summary>
    /// The inverse of GetHalfSizePaper: the candidate's width must equal the source height, and its
    /// height must be within 1 of twice the source width. For a 210 x 297 source, 297 x 420 matches
    /// because 210 * 2 = 420. Returns null if the id is unknown or nothing matches.
    /// </summary>
    public async Task<PaperModel?> GetDoubleSizePaper(Guid id)
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        var paperSize = await context.Papers
            .Where(p => p.Id == id)
            .Select(p => new
            {
                p.WidthMm,
                p.HeightMm
            })
            .FirstOrDefaultAsync();

        if (paperSize == null)
        {
            return null;
        }

        PaperModel? halfSizePaper = await context.Papers
            .Where(p => p.WidthMm == paperSize.HeightMm && Math.Abs(p.HeightMm - (paperSize.WidthMm * 2)) < 1)
            .OrderBy(p => Math.Abs(p.HeightMm - (paperSize.WidthMm * 2)))
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = (PaperKind)p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .FirstOrDefaultAsync();

        return halfSizePaper;
    }

    /// <summary>
    /// Exact match on both dimensions with no tolerance. It returns null without querying if either
    /// dimension is missing.
    /// </summary>
    public async Task<PaperModel?> GetPaperByDimensions(double? widthMm, double? heightMm)
    {
        if (!(widthMm.HasValue && heightMm.HasValue))
        {
            return null;
        }

        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        // There is no ordering, so if several papers share these dimensions, this query does not
        // decide which one comes back.
        PaperModel? paper = await context.Papers
            .Where(p => p.WidthMm == widthMm && p.HeightMm == heightMm)
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = (PaperKind)p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .FirstOrDefaultAsync();

        return paper;
    }

    /// <summary>
    /// Saves the paper list in one call. Custom papers without a built-in key that are missing from
    /// the supplied models are deleted. Supplied models are then matched by id to existing rows, or
    /// added as new custom papers, and all changes are saved together at the end.
    /// </summary>
    public async Task SavePaperUsesAsync(IEnumerable<PaperUseModel> paperUseModels)
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        PaperUse[] paperUses = await context.Papers.ToArrayAsync();
        // The set of supplied ids decides which custom papers survive; a custom paper left out of
        // paperUseModels is removed.
        HashSet<Guid> suppliedPaperIds = paperUseModels.Select(model => model.Id).ToHashSet();
        // Papers with a BuiltInKey, and non-custom papers, are never removed here even when
        // missing from the supplied models.
        PaperUse[] customPapersToRemove = paperUses
            .Where(paper => paper.IsCustom
                            && paper.BuiltInKey == null
                            && !suppliedPaperIds.Contains(paper.Id))
            .ToArray();
        // Removal is only staged; nothing is deleted until SaveChangesAsync. So the exception
        // below leaves the database unchanged.
        context.Papers.RemoveRange(customPapersToRemove);

        foreach (PaperUseModel paperUseModel in paperUseModels)
        {
            PaperUse? paperUse = paperUses.FirstOrDefault(p => p.Id == paperUseModel.Id);

            // Lookup runs against the rows loaded at the start, so an id not already stored
            // creates a new entity.
            if (paperUse == null)
            {
                // Only custom papers can be created here; an unknown id on a non-custom model
                // aborts the whole save before anything is written.
                if (!paperUseModel.IsCustom)
                {
                    throw new InvalidOperationException("Built-in papers must be created by the built-in paper catalogue.");
                }

                paperUse = new PaperUse
                {
                    Id = paperUseModel.Id,
                    IsCustom = true,
                    BuiltInKey = null
                };
                context.Papers.Add(paperUse);
            }

            // Use flags are written for every paper, built-in or custom.
            paperUse.Single = paperUseModel.Single;
            paperUse.DoubleLong = paperUseModel.DoubleLong;
            paperUse.DoubleShort = paperUseModel.DoubleShort;
            paperUse.Booklet = paperUseModel.Booklet;
            paperUse.TwoUp = paperUseModel.TwoUp;
            // Name, size, kind and type are copied only for custom papers, so these fields on a
            // built-in paper's model are ignored.
            if (paperUse.IsCustom)
            {
                paperUse.BuiltInKey = null;
                paperUse.Name = paperUseModel.Name;
                paperUse.WidthMm = paperUseModel.WidthMillimeters;
                paperUse.HeightMm = paperUseModel.HeightMillimeters;
                paperUse.PaperKind = paperUseModel.PaperKind;
                paperUse.PaperType = paperUseModel.PaperType;
            }
        }

        await context.SaveChangesAsync();
    }

    public async Task<IEnumerable<SectionPrintModel>> LoadSectionPrintSettingsAsync()
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        // PrintedPageSize comes from a correlated subquery on PaperId and is null when no paper
        // has that id. The rows are not ordered.
        return await context.SectionPrintDefaults
            .Select(p => new SectionPrintModel
            {
                Id = p.Id,
                SectionName = p.SectionName,
                CategoryName = p.CategoryName,
                AddNumbering = p.DefaultPrintPartNumbers,
                SelectedPrintType = p.DefaultPrintType,
                PrintedPageSize = context.Papers.Where(paper => paper.Id == p.PaperId)
                    .Select(paper => new PaperModel
                    {
                        Id = paper.Id,
                        Name = paper.Name,
                        PaperKind = (PaperKind)paper.PaperKind,
                        WidthMillimeters = paper.WidthMm,
                        HeightMillimeters = paper.HeightMm,
                        PaperType = paper.PaperType,
                        IsCustom = paper.IsCustom
                    })
                    .FirstOrDefault(),
                NumCopies = p.DefaultNumCopies,
                DeskNumberPrefix = p.DeskNumberPrefix
            })
            .ToArrayAsync();
    }

    /// <summary>
    /// Only updates defaults that already exist; models whose id matches no stored row are skipped,
    /// and no rows are added or removed.
    /// </summary>
    public async Task SaveSectionPrintSettingsAsync(IEnumerable<SectionPrintModel> sectionPrintModels)
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        SectionPrintDefault[] sectionPrintDefaults = await context.SectionPrintDefaults
            .ToArrayAsync();

        foreach (SectionPrintModel sectionPrintModel in sectionPrintModels)
        {
            SectionPrintDefault? sectionPrintDefault = sectionPrintDefaults.FirstOrDefault(s => s.Id == sectionPrintModel.Id);

            if (sectionPrintDefault != null)
            {
                sectionPrintDefault.DefaultPrintPartNumbers = sectionPrintModel.AddNumbering;
                sectionPrintDefault.DefaultNumCopies = sectionPrintModel.NumCopies;
                sectionPrintDefault.DefaultPrintType = sectionPrintModel.SelectedPrintType;
                sectionPrintDefault.DeskNumberPrefix = sectionPrintModel.DeskNumberPrefix;
                // The paper is changed only when the model carries a page size. A null
                // PrintedPageSize keeps the stored PaperId instead of clearing it.
                if (sectionPrintModel.PrintedPageSize?.Id is { } paperId)
                {
                    sectionPrintDefault.PaperId = paperId;
                }
            }
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Loads every section default and filters in memory on the model's Id, which is the
    /// SectionPrintDefault's own id.
    /// </summary>
    public async Task<IEnumerable<SectionPrintModel>> GetSectionPrintSettingsBySectionIdAsync(Guid sectionId)
    {
        IEnumerable<SectionPrintModel> printSettings = await LoadSectionPrintSettingsAsync();
        return printSettings.Where(p => p.Id == sectionId);
    }

    public async Task<IEnumerable<PrintTypeModel>> LoadPrintConfigurationsAsync()
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();

        // Reads the paper through the PaperId navigation, sorts by paper name then print type, and
        // uses a split query.
        return await context.PrintConfigurations
            .Select(p => new PrintTypeModel
            {
                Id = p.Id,
                PaperModel = new PaperModel
                {
                    Id = p.PaperId,
                    Name = p.Paper.Name,
                    PaperKind = (PaperKind)p.Paper.PaperKind,
                    WidthMillimeters = p.Paper.WidthMm,
                    HeightMillimeters = p.Paper.HeightMm,
                    PaperType = p.Paper.PaperType,
                    IsCustom = p.Paper.IsCustom
                },
                PrintType = p.PrintType,
                ScaleMode = p.ScaleMode,
                Alignment = p.Alignment,
                EnableTwoUpShrinkCompensation = p.EnableTwoUpShrinkCompensation,
                ImpositionMode = p.ImpositionMode,
                PrintableAreaCompensationMode = p.PrintableAreaCompensationMode,
                PrintableAreaMode = p.PrintableAreaMode,
                SelectedPrinter = p.MultiPrinterModePrinterName ?? "",
                DevMode = p.DevModeArray == null || p.SinglePrinterModeDriverVersion == null || p.SinglePrinterModePrinterName == null ? null : new DevModeModel(p.SinglePrinterModePrinterName, p.SinglePrinterModeDriverVersion, p.DevModeArray),
                MacPrintPreset = p.MacArchivedPrintInfo == null || p.SinglePrinterModePrinterName == null ? null : new MacPrintPresetModel(p.SinglePrinterModePrinterName, p.MacArchivedPrintInfo)
            })
            .OrderBy(p => p.PaperModel.Name)
            .ThenBy(p => p.PrintType)
            .AsSplitQuery()
            .ToArrayAsync();
    }

    /// <summary>
    /// Upserts print configurations by id. Configurations missing from printTypeModels are left in
    /// place, not deleted.
    /// </summary>
    public async Task SavePrintConfigurationsAsync(IEnumerable<PrintTypeModel> printTypeModels)
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
        PrintConfiguration[] printConfigurations = await context.PrintConfigurations
            .ToArrayAsync();

        foreach (PrintTypeModel printTypeModel in printTypeModels)
        {
            PrintConfiguration? printConfiguration = printConfigurations.FirstOrDefault(p => p.Id == printTypeModel.Id);

            if (printConfiguration == null)
            {
                // PaperId is set only when the row is created, so a changed PaperModel on an
                // existing configuration is not saved.
                printConfiguration = new PrintConfiguration
                {
                    Id = printTypeModel.Id,
                    PaperId = printTypeModel.PaperModel.Id
                };

                context.Add(printConfiguration);
            }

            printConfiguration.MultiPrinterModePrinterName = printTypeModel.SelectedPrinter;
            // On macOS the single-printer name comes from the Mac preset; on every other OS it
            // comes from the DevMode.
            printConfiguration.SinglePrinterModePrinterName = OperatingSystem.IsMacOS() ? printTypeModel.MacPrintPreset?.PrinterName : printTypeModel.DevMode?.PrinterName;
            // Off Windows, the DevMode bytes and driver version are overwritten with null, so
            // saving on macOS drops any stored Windows DevMode.
            printConfiguration.DevModeArray = OperatingSystem.IsWindows() ? printTypeModel.DevMode?.DevModeArray : null;
            printConfiguration.SinglePrinterModeDriverVersion =  OperatingSystem.IsWindows() ? printTypeModel.DevMode?.DriverVersion : null;
            printConfiguration.PrintType = printTypeModel.PrintType;
            printConfiguration.ScaleMode = printTypeModel.ScaleMode;
            printConfiguration.Alignment = printTypeModel.Alignment;
            printConfiguration.EnableTwoUpShrinkCompensation = printTypeModel.EnableTwoUpShrinkCompensation;
            printConfiguration.ImpositionMode = printTypeModel.ImpositionMode;
            printConfiguration.PrintableAreaCompensationMode = printTypeModel.PrintableAreaCompensationMode;
            printConfiguration.PrintableAreaMode = printTypeModel.PrintableAreaMode;

            // Likewise, saving anywhere but macOS clears the stored Mac print info.
            printConfiguration.MacArchivedPrintInfo = OperatingSystem.IsMacOS() ? printTypeModel.MacPrintPreset?.ArchivedPrintInfo : null;
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Synchronous lookup of the multi-printer name for a paper and print type. Returns null when
    /// no configuration exists or none was stored.
    /// </summary>
    public string? GetPrinterName(IPaper paperModel, PrintType printType)
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        return context.PrintConfigurations
            .Where(x => x.PrintType == printType && x.PaperId == paperModel.Id)
            .Select(x => x.MultiPrinterModePrinterName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Two kinds of failure are handled. A file failing the common preconditions ends validation at
    /// once and returns only that error. Missing configurations are added to result and checking
    /// goes on, so all of them are reported together. This method always passes true for
    /// single-printer mode, so usability is decided by the subclass together with the stored
    /// default printer name.
    /// </summary>
    public virtual async Task<ServiceResult<EmptyResult>> ValidatePrintRunSettings(ICollection<FileModel> files)
    {
        ServiceResult<EmptyResult> result = ServiceResult<EmptyResult>.Ok(new EmptyResult());
        // Unselected files are ignored; if none are selected, an error is returned without loading
        // anything.
        List<FileModel> selectedFiles = files.Where(f => f.IsSelected).ToList();

        if (selectedFiles.Count == 0)
        {
            PrintValidationErrorResult error = new(false, "NoFilesSelectedToPrint");
            return ServiceResult<EmptyResult>.Error(error);
        }

        // Load print configurations to check if they exist for selected files
        IEnumerable<PrintTypeModel> printConfigurations = await LoadPrintConfigurationsAsync();

        // Stored default printer for single-printer mode.
        string? defaultSinglePrinterModePrinterName = await _settingsService.ReadSettingAsync<string?>("PrintSettings.SinglePrinterModePrinterName");
        // An early failure returns a new error result, so errors already collected in result for
        // earlier files are not returned.
        foreach (FileModel file in selectedFiles)
        {
            PrintValidationErrorResult? earlyFailure = ValidateFileCommonPreconditions(file);
            if (earlyFailure != null)
            {
                return ServiceResult<EmptyResult>.Error(earlyFailure);
            }

            // The null-forgiving operators rely on ValidateFileCommonPreconditions having already
            // rejected files without a print type or page size.
            PrintType requiredMainPrintType = GetMainRequiredPrintType(file.SelectedPrintType!.Value);
            bool hasUseableMainConfiguration = HasUseablePrintConfiguration(
                printConfigurations,
                requiredMainPrintType,
                file.PrintedPageSize!.Id,
                true,
                defaultSinglePrinterModePrinterName);

            if (!hasUseableMainConfiguration)
            {
                string printTypeTranslationKey = requiredMainPrintType.ToTranslationKey();
                result.AddError(new PrintValidationErrorResult(
                    true,
                    "PrintTypeOnPaper",
                    printTypeTranslationKey,
                    file.PrintedPageSize.Name)
                );
            }

            // Runs even when the main configuration is missing, so one file can add several
            // errors.
            await ValidateDependentConfigurationsAsync(file, printConfigurations, true, defaultSinglePrinterModePrinterName, result);
        }

        return result;
    }

    /// <summary>
    /// Checks run in order and the first failure is returned; null means the file passed.
    /// </summary>
    private PrintValidationErrorResult? ValidateFileCommonPreconditions(FileModel file)
    {
        if (!file.SelectedPrintType.HasValue)
        {
            return new PrintValidationErrorResult(
                false,
                "NoPrintTypeSelectedForFile",
                file.FileName);
        }

        if (file.PrintedPageSize == null)
        {
            return new PrintValidationErrorResult(
                false,
                "NoPageSizeSelectedForFile",
                file.FileName);
        }

        // Foldout pages cannot be combined with Accordion, LongFormat or Format printing.
        if ((file.SelectedPrintType == PrintType.Accordion
             || file.SelectedPrintType == PrintType.LongFormat
             || file.SelectedPrintType == PrintType.Format)
            && file.FoldoutPages.Count > 0)
        {
            return new PrintValidationErrorResult(
                false,
                "FoldoutsCannotPrintWithFormat",
                file.SelectedPrintType!.ToTranslationKey());
        }

        // Except yields the foldout pages not being printed. With PagesToPrint {1, 2, 3} and
        // FoldoutPages {3, 5} it yields {5}, so the file fails.
        if (file.FoldoutPages.Except(file.PagesToPrint).Any())
        {
            return new PrintValidationErrorResult(
                false,
                "FoldoutPagesMustBeInRange",
                file.FileName);
        }

        return null;
    }

    /// <summary>
    /// Accordion's main sheets are checked against a LongFormat configuration; its Format
    /// configuration on half-size paper is checked in ValidateDependentConfigurationsAsync.
    /// </summary>
    private static PrintType GetMainRequiredPrintType(PrintType selectedPrintType)
    {
        return selectedPrintType == PrintType.Accordion
            ? PrintType.LongFormat
            : selectedPrintType;
    }

    /// <summary>
    /// True when some configuration matches both the print type and the paper id and passes the
    /// usability check for the chosen printer mode.
    /// </summary>
    private bool HasUseablePrintConfiguration(
        IEnumerable<PrintTypeModel> printConfigurations,
        PrintType requiredPrintType,
        Guid paperId,
        bool singlePrinterMode,
        string? defaultSinglePrinterModePrinterName)
    {
        return printConfigurations.Any(pc =>
            pc.PrintType == requiredPrintType
            && pc.PaperModel.Id == paperId
            && IsPrintConfigurationUsable(pc, singlePrinterMode, defaultSinglePrinterModePrinterName));
    }

    /// <summary>
    /// Adds errors for Format configurations that a print type needs in addition to its main one.
    /// Accordion, and Roll with foldouts, need Format on the half-size paper. Booklet or TwoUp with
    /// foldouts need Format on the file's own paper.
    /// </summary>
    private async Task ValidateDependentConfigurationsAsync(
        FileModel file,
        IEnumerable<PrintTypeModel> printConfigurations,
        bool singlePrinterMode,
        string? defaultSinglePrinterModePrinterName,
        ServiceResult<EmptyResult> result)
    {
        // Returns without adding errors if the print type or page size is missing, as the paper
        // lookups below need both.
        if (file.PrintedPageSize == null || !file.SelectedPrintType.HasValue)
            return;

        if (file.SelectedPrintType == PrintType.Accordion)
        {
            PaperModel? halfSizePaper = await GetHalfSizePaper(file.PrintedPageSize.Id);
            // Separate keys tell apart a missing half-size paper and a half-size paper that has no
            // usable Format configuration.
            if (halfSizePaper == null)
            {
                result.AddError(new PrintValidationErrorResult(
                    true,
                    "PrintTypeOnHalfSizePaperRequiredAccordion",
                    PrintType.Format.ToTranslationKey(), file.PrintedPageSize.Name));
            }
            else if (!HasUseablePrintConfiguration(printConfigurations, PrintType.Format, halfSizePaper.Id, singlePrinterMode, defaultSinglePrinterModePrinterName))
            {
                result.AddError(new PrintValidationErrorResult(
                    true,
                    "PrintTypeOnPaperRequiredAccordion",
                    PrintType.Format.ToTranslationKey(), halfSizePaper.Name)
                );
            }
        }

        if (file.SelectedPrintType == PrintType.Roll && file.FoldoutPages.Count > 0)
        {
            PaperModel? halfSizePaper = await GetHalfSizePaper(file.PrintedPageSize.Id);
            if (halfSizePaper == null)
            {
                result.AddError(new PrintValidationErrorResult(
                    true,
                    "PrintTypeOnHalfSizePaperRequiredFoldouts",
                    PrintType.Format.ToTranslationKey(), file.PrintedPageSize.Name));
            }
            else if (!HasUseablePrintConfiguration(printConfigurations, PrintType.Format, halfSizePaper.Id, singlePrinterMode, defaultSinglePrinterModePrinterName))
            {
                result.AddError(new PrintValidationErrorResult(
                    true,
                    "PrintTypeOnPaperRequiredFoldouts",
                    PrintType.Format.ToTranslationKey(), halfSizePaper.Name)
                );
            }
        }

        // Here the Format configuration is checked on the same paper, with no half-size lookup.
        if ((file.SelectedPrintType == PrintType.Booklet || file.SelectedPrintType == PrintType.TwoUp) &&
            file.FoldoutPages.Count > 0)
        {
            if (!HasUseablePrintConfiguration(printConfigurations, PrintType.Format, file.PrintedPageSize.Id, singlePrinterMode, defaultSinglePrinterModePrinterName))
            {
                result.AddError(new PrintValidationErrorResult(
                    true,
                    "PrintTypeOnPaperRequiredFoldouts",
                    PrintType.Format.ToTranslationKey(), file.PrintedPageSize.Name)
                );
            }
        }
    }

    /// <summary>
    /// A blank or whitespace-only printer name counts as unset.
    /// </summary>
    protected bool IsMultiPrinterConfigurationUsable(PrintTypeModel pc) => !string.IsNullOrWhiteSpace(pc.SelectedPrinter);

    /// <summary>
    /// Dispatches on the printer mode; subclasses may override the choice, and they must supply the
    /// single-printer check.
    /// </summary>
    protected virtual bool IsPrintConfigurationUsable(PrintTypeModel printConfiguration, bool singlePrinterMode, string? singlePrinterModePrinterName)
    {
        return singlePrinterMode
            ? IsSinglePrinterConfigurationUsable(printConfiguration, singlePrinterModePrinterName)
            : IsMultiPrinterConfigurationUsable(printConfiguration);
    }

    protected abstract bool IsSinglePrinterConfigurationUsable(PrintTypeModel printConfiguration, string? singlePrinterModePrinterName);

    /// <summary>
    /// Writes each selected file's copies, page range, print type, paper size and desk numbering
    /// settings into that file's metadata, one metadata service call per file.
    /// </summary>
    public void SavePrintSettingsMetadataToFiles(IEnumerable<FileModel> files)
    {
        IEnumerable<FileModel> filesToWriteTo = files.Where(f => f.IsSelected);

        foreach (FileModel file in filesToWriteTo)
        {
            FileMetadataModel metadataModel = new()
            {
                NumberOfCopies = file.NumCopies,
                PageRange = file.PagesToPrintString,
                PrintType = file.SelectedPrintType,
                PaperWidthMM = file.PrintedPageSize.WidthMillimeters,
                PaperHeightMM = file.PrintedPageSize.HeightMillimeters,
                AddDeskNumbers = file.AddNumbering,
                DeskNumberPrefix = file.DeskNumberPrefix
            };
            _metadataService.WriteMetadataProperties(metadataModel, file);
        }
    }

    /// <summary>
    /// Supplied per platform by subclasses; may return null.
    /// </summary>
    public abstract Task<PrintSettingsModel?> GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType);
}
