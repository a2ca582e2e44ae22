/*
 * Stores and reads paper sizes, paper usage flags, printer configurations and per-section print
 * defaults, and maps entities to UI models. Each call uses its own short-lived Entity Framework
 * context. The half-size and double-size lookups pair a paper with one whose width or height
 * equals its short side and whose other side is half or twice its long side. The print-run check
 * uses the half-size lookup to require a Simple configuration for booklets and foldouts. Per-part
 * overrides are stored in display order and resolved per part to give one job's settings. The
 * chosen settings are finally written into each selected file's metadata.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Model;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Linq;
using System.Linq.Expressions;



namespace rallezo.Services.Printing;

/// <summary>
/// Subclasses supply the platform-dependent parts: whether a configuration is usable in
/// single-printer mode, and the printer settings for a paper and print type.
/// ValidatePrintRunSettings and IsPrintConfigurationUsable can also be overridden.
/// </summary>
public abstract class PrintService(IDbContextFactory<ApplicationDbContext> contextFactory, ISettingsService settingsService, ILogger<PrintService> logger, IMetadataService metadataService)
    : IPrintService
{
    /// <summary>
    /// Every method creates its own context from this factory and disposes it on return, so no
    /// tracked entities are shared between calls.
    /// </summary>
    protected readonly IDbContextFactory<ApplicationDbContext> _contextFactory = contextFactory;
    protected readonly ILogger<PrintService> _logger = logger;
    protected readonly ISettingsService _settingsService = settingsService;
    protected readonly IMetadataService _metadataService = metadataService;

    public async Task<IEnumerable<PaperModel>> LoadPapersAsync(bool inUseOnly = false)
    {
        await using var context = _contextFactory.CreateDbContext();
        var paperModels = context.Papers.AsQueryable();
        // With inUseOnly, a paper is kept when at least one of its five usage flags is set; papers
        // with every flag off are left out.
        if (inUseOnly)
        {
            paperModels = paperModels.Where(p => p.Single || p.DoubleLong || p.DoubleShort || p.TwoUp || p.Booklet);
        }

        // Sorting by name comes after the projection, so both the full and the filtered list are
        // alphabetical by paper name.
        return await paperModels
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .OrderBy(p => p.Name)
            .ToArrayAsync();
    }

    /// <summary>
    /// Unlike LoadPapersAsync, this returns every paper together with its usage flags, which is the
    /// shape SavePaperUsesAsync writes back.
    /// </summary>
    public async Task<IEnumerable<PaperUseModel>> LoadPaperUsesAsync()
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.Papers
            .Select(p => new PaperUseModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = p.PaperKind,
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

    public async Task<PaperModel?> GetHalfSizePaper(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();
        var paperSize = await context.Papers
            .Where(p => p.Id == id)
            .Select(p => new { p.WidthMm, p.HeightMm })
            .FirstOrDefaultAsync();

        if (paperSize == null)
        {
            return null;
        }

        // A candidate's width must differ from half the source's long side by strictly less than
        // this tolerance, in millimetres.
        var tolerance = 1;

        // The half-size sheet is the source turned on its side and cut in two, so its height must
        // equal the source width exactly. For a 297 x 420 source, a paper needs height 297 and a
        // width within 1 of 210, so 210 x 297 matches. The closest width wins when several papers
        // match.
        var halfSizePaper = await context.Papers
            .Where(p => p.HeightMm == paperSize.WidthMm && Math.Abs(p.WidthMm - paperSize.HeightMm / 2) < tolerance)
            .OrderBy(p => Math.Abs(p.WidthMm - paperSize.HeightMm / 2))
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .FirstOrDefaultAsync();

        return halfSizePaper;
    }

    public async Task<PaperModel?> GetDoubleSizePaper(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();
        var paperSize = await context.Papers
            .Where(p => p.Id == id)
            .Select(p => new { p.WidthMm, p.HeightMm })
            .FirstOrDefaultAsync();

        if (paperSize == null)
        {
            return null;
        }

        // This is the reverse of GetHalfSizePaper: the candidate width must equal the source
        // height, and its height must be within 1 mm of twice the source width. For a 210 x 297
        // source, 297 x 420 matches because 420 is exactly 2 x 210.
        var doubleSizePaper = await context.Papers
            .Where(p => p.WidthMm == paperSize.HeightMm && Math.Abs(p.HeightMm - (paperSize.WidthMm * 2)) < 1)
            .OrderBy(p => Math.Abs(p.HeightMm - (paperSize.WidthMm * 2)))
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .FirstOrDefaultAsync();

        return doubleSizePaper;
    }

    public async Task<PaperModel?> GetPaperByDimensions(double? widthMm, double? heightMm)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Both dimensions are needed; if either is missing there is no match and no query runs.
        if (widthMm is null || heightMm is null)
            return null;

        // Dimensions must be exactly equal, with no tolerance. When several papers share a size,
        // the first row returned is used.
        var paper = await context.Papers
            .Where(p => p.WidthMm == widthMm && p.HeightMm == heightMm)
            .Select(p => new PaperModel
            {
                Id = p.Id,
                Name = p.Name,
                PaperKind = p.PaperKind,
                WidthMillimeters = p.WidthMm,
                HeightMillimeters = p.HeightMm,
                PaperType = p.PaperType,
                IsCustom = p.IsCustom
            })
            .FirstOrDefaultAsync();

        return paper;
    }

    public async Task SavePaperUsesAsync(IEnumerable<PaperUseModel> paperUseModels)
    {
        await using var context = _contextFactory.CreateDbContext();
        var paperUses = await context.Papers.ToArrayAsync();
        // The supplied Ids decide which custom papers survive this save.
        var suppliedPaperIds = paperUseModels.Select(model => model.Id).ToHashSet();

        // The UI rows are complete replacement payloads for custom papers, including their names and
        // dimensions; remove stale custom rows before applying them. Built-in rows are never removed here.
        var customPapersToRemove = paperUses
            .Where(paper => paper.IsCustom && paper.BuiltInKey is null && !suppliedPaperIds.Contains(paper.Id))
            .ToArray();
        context.Papers.RemoveRange(customPapersToRemove);

        // Each supplied row updates the existing paper with the same Id. A row with an unknown Id
        // creates a new custom paper.
        foreach (var paperUseModel in paperUseModels)
        {
            var paperUse = paperUses.FirstOrDefault(p => p.Id == paperUseModel.Id);
            if (paperUse is null)
            {
                // A non-custom row with an unknown Id throws before SaveChangesAsync, so none of
                // this call's removals or updates are stored.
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

            // Usage flags are applied to every paper, built-in or custom.
            paperUse.Single = paperUseModel.Single;
            paperUse.DoubleLong = paperUseModel.DoubleLong;
            paperUse.DoubleShort = paperUseModel.DoubleShort;
            paperUse.Booklet = paperUseModel.Booklet;
            paperUse.TwoUp = paperUseModel.TwoUp;
            // Name, size, kind and type are taken only for custom papers; for built-in papers
            // these model values are ignored.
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
        await using var context = _contextFactory.CreateDbContext();
        // Everything the defaults screen shows and saves back is mapped, so a save keeps the desk
        // prefix, copy numbering and overrides; the section's ensemble decides which table shows it.
        var sections = await context.SectionPrintDefaults
            .Select(s => new SectionPrintModel
            {
                Id = s.Id,
                SectionId = s.SectionId,
                EnsembleId = s.Section!.EnsembleId,
                DisplayNames = s.DisplayNames ?? new Dictionary<string, string>(),
                NumCopies = s.DefaultNumCopies,
                PrintedPageSize = new PaperModel
                {
                    Id = s.Paper.Id,
                    Name = s.Paper.Name,
                    PaperKind = s.Paper.PaperKind,
                    WidthMillimeters = s.Paper.WidthMm,
                    HeightMillimeters = s.Paper.HeightMm,
                    PaperType = s.Paper.PaperType,
                    IsCustom = s.Paper.IsCustom
                },
                SelectedPrintType = s.DefaultPrintType,
                AddNumbering = s.DefaultPrintPartNumbers,
                DeskNumberPrefix = s.DeskNumberPrefix,
                CopyNumbering = s.CopyNumbering,
                PartOverrides = s.PartOverrides
                    .OrderBy(o => o.DisplayIndex)
                    .Select(o => ToModel(o))
                    .ToList()
            })
            .ToArrayAsync();

        foreach (var section in sections)
            section.OwnInstrumentId = await SectionOwnInstrument.FindAsync(context, section.SectionId);

        return sections;
    }

    public async Task SaveSectionPrintSettingsAsync(IEnumerable<SectionPrintModel> sectionPrintModels)
    {
        await using var context = _contextFactory.CreateDbContext();
        // All section defaults are loaded once and then matched in memory.
        var sectionPrintDefaults = await context.SectionPrintDefaults.ToArrayAsync();

        // Models are matched to stored defaults by Id, and a model with no matching row is
        // skipped, so this method never creates section defaults.
        foreach (var sectionPrintModel in sectionPrintModels)
        {
            var sectionPrintDefault = sectionPrintDefaults
                .FirstOrDefault(s => s.Id == sectionPrintModel.Id);
            if (sectionPrintDefault is not null)
            {
                sectionPrintDefault.DefaultPrintPartNumbers = sectionPrintModel.AddNumbering;
                sectionPrintDefault.DefaultNumCopies = sectionPrintModel.NumCopies;
                sectionPrintDefault.DefaultPrintType = sectionPrintModel.SelectedPrintType;
                sectionPrintDefault.DeskNumberPrefix = sectionPrintModel.DeskNumberPrefix;
                sectionPrintDefault.CopyNumbering = sectionPrintModel.CopyNumbering;
                // The paper changes only when the model carries one; a null PrintedPageSize keeps
                // the stored paper.
                if (sectionPrintModel.PrintedPageSize?.Id is { } paperId)
                {
                    sectionPrintDefault.PaperId = paperId;
                }
                // The supplied overrides are treated as the complete set for this section, so an
                // empty list removes all of its stored overrides.
                SaveOverrides(context, sectionPrintDefault, sectionPrintModel.PartOverrides);
            }
        }

        await context.SaveChangesAsync();
    }

    private static void SaveOverrides(ApplicationDbContext context, SectionPrintDefault sectionPrintDefault,
        IReadOnlyList<PartPrintOverrideModel> overrides)
    {
        var existing = context.PartPrintOverrides
            .Where(o => o.SectionPrintDefaultId == sectionPrintDefault.Id)
            .ToList();

        // Stored overrides whose Id is not in the supplied list are deleted.
        context.PartPrintOverrides.RemoveRange(existing
            .Where(o => overrides.All(m => m.Id != o.Id)));

        for (var i = 0; i < overrides.Count; i++)
        {
            var model = overrides[i];
            var entity = existing.FirstOrDefault(o => o.Id == model.Id);
            if (entity is null)
            {
                entity = new PartPrintOverride { Id = model.Id, SectionPrintDefaultId = sectionPrintDefault.Id };
                context.PartPrintOverrides.Add(entity);
            }

            // The list position is stored as DisplayIndex, which is the order
            // GetSectionPrintSettingsBySectionIdAsync reads back; three overrides get indexes 0, 1
            // and 2.
            entity.DisplayIndex = i;
            entity.PartNumber = model.PartNumber;
            // PartDesignation.None is stored as null, the same as having no designation. ToModel
            // turns null back into null, so None comes back as null after a round trip.
            entity.Designation = model.Designation is { } d and not PartDesignation.None ? (int)d : null;
            entity.InstrumentId = model.InstrumentId;
            entity.PaperId = model.PaperId;
            entity.NumCopies = model.NumCopies;
            entity.PrintType = model.PrintType;
            entity.PrintPartNumbers = model.PrintPartNumbers;
            entity.DeskNumberPrefix = model.DeskNumberPrefix;
            entity.CopyNumbering = model.CopyNumbering;
        }
    }

    public async Task<IEnumerable<SectionPrintModel>> GetSectionPrintSettingsBySectionIdAsync(Guid sectionId)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Returns every default for the section, with desk prefix, copy numbering, and overrides
        // ordered by DisplayIndex.
        return await context.SectionPrintDefaults
            .Where(p => p.SectionId == sectionId)
            .Select(s => new SectionPrintModel
            {
                Id = s.Id,
                SectionId = s.SectionId,
                NumCopies = s.DefaultNumCopies,
                PrintedPageSize = new PaperModel
                {
                    Id = s.Paper.Id,
                    Name = s.Paper.Name,
                    PaperKind = s.Paper.PaperKind,
                    WidthMillimeters = s.Paper.WidthMm,
                    HeightMillimeters = s.Paper.HeightMm,
                    PaperType = s.Paper.PaperType,
                    IsCustom = s.Paper.IsCustom
                },
                SelectedPrintType = s.DefaultPrintType,
                DeskNumberPrefix = s.DeskNumberPrefix,
                AddNumbering = s.DefaultPrintPartNumbers,
                CopyNumbering = s.CopyNumbering,
                PartOverrides = s.PartOverrides
                    .OrderBy(o => o.DisplayIndex)
                    .Select(o => ToModel(o))
                    .ToList()
            })
            .ToArrayAsync();
    }

    /// <summary>
    /// Section settings with the per-part overrides resolved for the given parts. The copies of all parts
    /// are summed; the other values are taken from the first part. The override table is left unchanged.
    /// </summary>
    public async Task<SectionPrintModel?> GetPartPrintSettingsAsync(Guid sectionId, IReadOnlyList<PrintablePart> parts)
    {
        // Only the first section default is used. When it is missing or has no paper, it is
        // returned without resolving any parts.
        var section = (await GetSectionPrintSettingsBySectionIdAsync(sectionId)).FirstOrDefault();
        if (section?.PrintedPageSize is null)
        {
            return section;
        }

        await using var context = _contextFactory.CreateDbContext();
        // Overrides are fetched into memory before ToModel runs, so the mapping is not translated
        // into SQL.
        var overrides = (await context.PartPrintOverrides
            .Where(o => o.SectionPrintDefault.SectionId == sectionId)
            .ToListAsync())
            .Select(ToModel)
            .ToArray();
        // With no overrides or no parts there is nothing to resolve, and the section's own values
        // are returned.
        if (overrides.Length == 0 || parts.Count == 0)
        {
            return section;
        }

        // The section's own values are the base that each part's matching overrides change.
        var sectionValues = new PartPrintValues(section.PrintedPageSize.Id, section.NumCopies,
            section.SelectedPrintType, section.AddNumbering, section.DeskNumberPrefix, section.CopyNumbering);
        // The section's own instrument is looked up once and passed to the resolution of every
        // part.
        var ownInstrumentId = await SectionOwnInstrument.FindAsync(context, sectionId);

        var resolved = parts
            .Select(part => PartPrintRules.Resolve(sectionValues, overrides, part, ownInstrumentId))
            .ToArray();

        var first = resolved[0];
        // Copies add up across parts: two parts that resolve to 2 and 3 copies give 5. Every other
        // value comes from the first part only, so different values on later parts are not used.
        section.NumCopies = resolved.Sum(r => r.NumCopies);
        section.SelectedPrintType = first.PrintType;
        section.AddNumbering = first.PrintPartNumbers;
        section.DeskNumberPrefix = first.DeskNumberPrefix;
        section.CopyNumbering = first.CopyNumbering;

        // The paper is replaced only when the first part resolves to a different paper that has a
        // row. An Id with no paper row leaves the section's paper in place.
        if (first.PaperId != section.PrintedPageSize.Id && await context.Papers
                .FirstOrDefaultAsync(p => p.Id == first.PaperId) is { } paper)
        {
            section.PrintedPageSize = new PaperModel
            {
                Id = paper.Id,
                Name = paper.Name,
                PaperKind = paper.PaperKind,
                WidthMillimeters = paper.WidthMm,
                HeightMillimeters = paper.HeightMm,
                PaperType = paper.PaperType,
                IsCustom = paper.IsCustom
            };
        }

        return section;
    }

    /// <summary>
    /// Converts the stored integer designation back to the enum and keeps null as null.
    /// </summary>
    internal static PartPrintOverrideModel ToModel(PartPrintOverride o) => new(
        o.Id,
        o.DisplayIndex,
        o.PartNumber,
        o.Designation is { } designation ? (PartDesignation)designation : null,
        o.InstrumentId,
        o.PaperId,
        o.NumCopies,
        o.PrintType,
        o.PrintPartNumbers,
        o.DeskNumberPrefix,
        o.CopyNumbering);

    public async Task<IEnumerable<PrintTypeModel>> LoadPrintConfigurationsAsync()
    {
        await using var context = _contextFactory.CreateDbContext();
        // DevMode is built only when the array, the driver version and the single-printer name are
        // all stored. The Mac preset is built only when archived print info and that name are both
        // stored; otherwise each stays null. Results are ordered by paper name, then by print
        // type.
        var printTypeModels = await context.PrintConfigurations
            .Select(p => new PrintTypeModel()
            {
                Id = p.Id,
                PaperModel = new PaperModel
                {
                    Id = p.PaperId,
                    Name = p.Paper.Name,
                    PaperKind = p.Paper.PaperKind,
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
                SelectedPrinter = p.MultiPrinterModePrinterName ?? string.Empty,
                DevMode = p.DevModeArray == null || p.SinglePrinterModeDriverVersion == null || p.SinglePrinterModePrinterName == null
                    ? null
                    : new DevModeModel(p.SinglePrinterModePrinterName, p.SinglePrinterModeDriverVersion, p.DevModeArray),
                MacPrintPreset = p.MacArchivedPrintInfo == null || p.SinglePrinterModePrinterName == null
                    ? null
                    : new MacPrintPresetModel(p.SinglePrinterModePrinterName, p.MacArchivedPrintInfo)
            })
            .OrderBy(p => p.PaperModel.Name)
            .ThenBy(p => p.PrintType)
            .AsSplitQuery()
            .ToArrayAsync();

        // A blank multi-printer name falls back to the stored single-printer setting, or to an
        // empty string when that setting is absent, so SelectedPrinter is never null on return.
        // The setting is read only when at least one name is blank.
        if (printTypeModels.Any(p => string.IsNullOrWhiteSpace(p.SelectedPrinter)))
        {
            var defaultPrinter = await _settingsService.ReadSettingAsync<string>("PrintSettings.SinglePrinterModePrinterName") ?? "";
            foreach (var p in printTypeModels.Where(p => string.IsNullOrWhiteSpace(p.SelectedPrinter)))
            {
                p.SelectedPrinter = defaultPrinter;
            }
        }

        return printTypeModels;
    }

    public async Task SavePrintConfigurationsAsync(IEnumerable<PrintTypeModel> printTypeModels)
    {
        await using var context = _contextFactory.CreateDbContext();
        var printConfigurations = await context.PrintConfigurations.ToArrayAsync();

        foreach (var printTypeModel in printTypeModels)
        {
            // Configurations are matched by Id; stored ones that are not in the supplied list are
            // left unchanged.
            var printConfiguration = printConfigurations.FirstOrDefault(p => p.Id == printTypeModel.Id);
            if (printConfiguration is null)
            {
                // The paper is set only when a configuration is created; later saves never move it
                // to another paper.
                printConfiguration = new PrintConfiguration()
                {
                    Id = printTypeModel.Id,
                    PaperId = printTypeModel.PaperModel.Id
                };
                context.Add(printConfiguration);
            }

            printConfiguration.MultiPrinterModePrinterName = printTypeModel.SelectedPrinter;
            // On macOS the single-printer name and the archived print info come from the Mac
            // preset, and the DevMode fields are cleared. On Windows the name, DevMode array and
            // driver version come from DevMode, and the Mac info is cleared. On any other system
            // the name still comes from DevMode, and both binary fields are cleared.
            printConfiguration.SinglePrinterModePrinterName = OperatingSystem.IsMacOS() ? printTypeModel.MacPrintPreset?.PrinterName : printTypeModel.DevMode?.PrinterName;
            printConfiguration.DevModeArray = OperatingSystem.IsWindows() ? printTypeModel.DevMode?.DevModeArray : null;
            printConfiguration.SinglePrinterModeDriverVersion = OperatingSystem.IsWindows() ? printTypeModel.DevMode?.DriverVersion : null;
            printConfiguration.PrintType = printTypeModel.PrintType;
            printConfiguration.ScaleMode = printTypeModel.ScaleMode;
            printConfiguration.Alignment = printTypeModel.Alignment;
            printConfiguration.EnableTwoUpShrinkCompensation = printTypeModel.EnableTwoUpShrinkCompensation;
            printConfiguration.ImpositionMode = printTypeModel.ImpositionMode;
            printConfiguration.PrintableAreaCompensationMode = printTypeModel.PrintableAreaCompensationMode;
            printConfiguration.PrintableAreaMode = printTypeModel.PrintableAreaMode;
            printConfiguration.MacArchivedPrintInfo = OperatingSystem.IsMacOS() ? printTypeModel.MacPrintPreset?.ArchivedPrintInfo : null;
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Reads synchronously and returns the multi-printer name of the first configuration for this
    /// paper and print type. Unlike LoadPrintConfigurationsAsync, it applies no fallback to the
    /// single-printer setting.
    /// </summary>
    public string GetPrinterName(IPaper paperModel, PrintType printType)
    {
        using var context = _contextFactory.CreateDbContext();
        return context.PrintConfigurations
            .Where(x => x.PrintType == printType && x.PaperId == paperModel.Id)
            .Select(x => x.MultiPrinterModePrinterName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Configuration errors are collected for all selected files. A file that fails its own
    /// preconditions ends the run at once and returns only that error, dropping errors already
    /// gathered for earlier files.
    /// </summary>
    public virtual async Task<ServiceResult<EmptyResult>> ValidatePrintRunSettings(ICollection<FileModel> files)
    {
        var result = ServiceResult<EmptyResult>.Ok(new());
        var selectedFiles = files.Where(f => f.IsSelected).ToList();
        if (selectedFiles.Count == 0)
        {
            var error = new PrintValidationErrorResult(isConfigurationError: false, "NoFilesSelectedToPrint");
            return ServiceResult<EmptyResult>.Error(error);
        }

        // Configurations are loaded once, with blank printers already given the default, and
        // shared by every file check.
        var printConfigurations = await LoadPrintConfigurationsAsync();

        foreach (var file in selectedFiles)
        {
            var earlyFailure = ValidateFileCommonPreconditions(file);
            if (earlyFailure != null)
            {
                return ServiceResult<EmptyResult>.Error(earlyFailure);
            }

            // The null-forgiving operators rely on ValidateFileCommonPreconditions having rejected
            // files that lack a print type or page size.
            var requiredMainPrintType = GetMainRequiredPrintType(file.SelectedPrintType!.Value);

            // This run always checks in single-printer mode, so the subclass's
            // IsSinglePrinterConfigurationUsable decides, given each configuration's
            // SelectedPrinter.
            var hasUseableMainConfiguration = HasUseablePrintConfiguration(printConfigurations, requiredMainPrintType, file.PrintedPageSize!.Id, singlePrinterMode: true);
            if (!hasUseableMainConfiguration)
            {
                var printTypeTranslationKey = requiredMainPrintType.ToTranslationKey();
                result.AddError(new PrintValidationErrorResult(isConfigurationError: true, "PrintTypeOnPaper", printTypeTranslationKey, file.PrintedPageSize.Name));
            }

            await ValidateDependentConfigurationsAsync(file, printConfigurations, singlePrinterMode: true, result);
        }

        return result;
    }

    private PrintValidationErrorResult? ValidateFileCommonPreconditions(FileModel file)
    {
        // The two null checks come first because every later check, and the caller, depend on both
        // values.
        if (file.SelectedPrintType == null)
        {
            return new PrintValidationErrorResult(isConfigurationError: false, "NoPrintTypeSelectedForFile", file.FileName);
        }

        if (file.PrintedPageSize == null)
        {
            return new PrintValidationErrorResult(isConfigurationError: false, "NoPageSizeSelectedForFile", file.FileName);
        }

        // Accordion and single-sided layouts reject any foldout pages.
        if ((file.SelectedPrintType == PrintType.Accordion || file.SelectedPrintType == PrintType.SingleSided) && file.FoldoutPages.Count > 0)
        {
            return new PrintValidationErrorResult(isConfigurationError: false, "FoldoutsCannotPrintWithFormat", file.SelectedPrintType.ToTranslationKey());
        }

        // Every foldout page must also be a page to print: with pages 1 to 4 selected, a foldout
        // on page 6 fails.
        if (file.FoldoutPages.Except(file.PagesToPrint).Any())
        {
            return new PrintValidationErrorResult(isConfigurationError: false, "FoldoutPagesMustBeInRange", file.FileName);
        }

        // The foldouts derived from the file are checked against its total page count.
        var foldouts = FoldoutLayout.GetFoldouts(file);
        if (!FoldoutLayout.IsValid(foldouts, file.NumPages))
        {
            return new PrintValidationErrorResult(isConfigurationError: false, "InvalidFoldoutLayout", file.FileName);
        }

        return null;
    }

    private static PrintType GetMainRequiredPrintType(PrintType selectedPrintType)
    {
        // An accordion's page pairs are printed with the two-up configuration on the same paper, so
        // Accordion maps to TwoUp and every other type maps to itself.
        return selectedPrintType == PrintType.Accordion ? PrintType.TwoUp : selectedPrintType;
    }

    private bool HasUseablePrintConfiguration(IEnumerable<PrintTypeModel> printConfigurations, PrintType requiredPrintType, Guid paperId, bool singlePrinterMode)
    {
        // A configuration counts only when both print type and paper match and it is usable in the
        // given mode; one such row is enough.
        return printConfigurations.Any(pc => pc.PrintType == requiredPrintType &&
                                             pc.PaperModel.Id == paperId &&
                                             IsPrintConfigurationUsable(pc, singlePrinterMode, pc.SelectedPrinter));
    }

    private async Task ValidateDependentConfigurationsAsync(FileModel file, IEnumerable<PrintTypeModel> printConfigurations, bool singlePrinterMode, ServiceResult<EmptyResult> result)
    {
        // This null guard lets the method stand on its own, although the caller has already
        // rejected files lacking either value.
        if (file.PrintedPageSize == null || file.SelectedPrintType == null) return;

        // An accordion also needs a single-sided configuration on the half-size paper for its odd
        // page; an accordion on 297 x 420 needs it on 210 x 297. A missing half-size paper and a
        // missing configuration give different errors.
        if (file.SelectedPrintType == PrintType.Accordion)
        {
            var halfSizePaper = await GetHalfSizePaper(file.PrintedPageSize.Id);
            if (halfSizePaper == null)
            {
                result.AddError(new PrintValidationErrorResult(isConfigurationError: true, "PrintTypeOnHalfSizePaperRequiredAccordion", PrintType.SingleSided.ToTranslationKey(), file.PrintedPageSize.Name));
            }
            else if (!HasUseablePrintConfiguration(printConfigurations, PrintType.SingleSided, halfSizePaper.Id, singlePrinterMode))
            {
                result.AddError(new PrintValidationErrorResult(isConfigurationError: true, "PrintTypeOnPaperRequiredAccordion", PrintType.SingleSided.ToTranslationKey(), halfSizePaper.Name));
            }
        }

        // Two-up booklets need the half-size Simple configuration only when the file has foldouts.
        if (file.SelectedPrintType == PrintType.Booklet && file.FoldoutPages.Count > 0)
        {
            var halfSizePaper = await GetHalfSizePaper(file.PrintedPageSize.Id);
            if (halfSizePaper == null)
            {
                result.AddError(new PrintValidationErrorResult(isConfigurationError: true, "PrintTypeOnHalfSizePaperRequiredFoldouts", PrintType.SingleSided.ToTranslationKey(), file.PrintedPageSize.Name));
            }
            else if (!HasUseablePrintConfiguration(printConfigurations, PrintType.SingleSided, halfSizePaper.Id, singlePrinterMode))
            {
                result.AddError(new PrintValidationErrorResult(isConfigurationError: true, "PrintTypeOnPaperRequiredFoldouts", PrintType.SingleSided.ToTranslationKey(), halfSizePaper.Name));
            }
        }

        // Two-up-per-page layouts with foldouts need Simple on the same paper, not on a half-size
        // one.
        if ((file.SelectedPrintType == PrintType.TwoUp || file.SelectedPrintType == PrintType.TwoUp) && file.FoldoutPages.Count > 0)
        {
            if (!HasUseablePrintConfiguration(printConfigurations, PrintType.SingleSided, file.PrintedPageSize.Id, singlePrinterMode))
            {
                result.AddError(new PrintValidationErrorResult(isConfigurationError: true, "PrintTypeOnPaperRequiredFoldouts", PrintType.SingleSided.ToTranslationKey(), file.PrintedPageSize.Name));
            }
        }
    }

    /// <summary>
    /// In multi-printer mode a configuration is usable as soon as it names a non-blank printer.
    /// </summary>
    protected bool IsMultiPrinterConfigurationUsable(PrintTypeModel pc)
    {
        return !string.IsNullOrWhiteSpace(pc.SelectedPrinter);
    }

    protected virtual bool IsPrintConfigurationUsable(PrintTypeModel printConfiguration, bool singlePrinterMode, string singlePrinterModePrinterName)
    {
        return singlePrinterMode
            ? IsSinglePrinterConfigurationUsable(printConfiguration, singlePrinterModePrinterName)
            : IsMultiPrinterConfigurationUsable(printConfiguration);
    }

    /// <summary>
    /// Decides usability in single-printer mode. ValidatePrintRunSettings always reaches this
    /// through IsPrintConfigurationUsable, passing the configuration's own SelectedPrinter as the
    /// name.
    /// </summary>
    protected abstract bool IsSinglePrinterConfigurationUsable(PrintTypeModel printConfiguration, string singlePrinterModePrinterName);

    /// <summary>
    /// Builds the platform-specific printer settings for a paper and print type; the nullable
    /// result allows for no settings.
    /// </summary>
    public abstract Task<PrintSettingsModel?> GetSinglePrinterModeSettings(IPaper paperModel, PrintType printType);

    /// <summary>
    /// The printers installed on this machine, and its default printer.
    /// </summary>
    public abstract Task<IEnumerable<string?>> GetInstalledPrinters();

    public abstract Task<string?> GetDefaultPrinter();

    /// <summary>
    /// Shows the platform's print settings for the configuration and keeps what the user chooses.
    /// </summary>
    public abstract Task OpenPrintSettingsAsync(PrintTypeModel printTypeModel);

    /// <summary>
    /// Whether the configuration's stored printer settings still fit its printer.
    /// </summary>
    public abstract bool IsPrintSettingValid(PrintTypeModel printTypeModel);

    /// <summary>
    /// Writes print-setting metadata into every selected file.
    /// </summary>
    public void SavePrintSettingsMetadataToFiles(IEnumerable<FileModel> files)
    {
        // Unselected files are skipped, just as in ValidatePrintRunSettings.
        foreach (var file in files.Where(f => f.IsSelected))
        {
            var fileMetadataModel = new FileMetadataModel
            {
                NumberOfCopies = file.NumCopies,
                PageRange = file.PagesToPrintString,
                PrintType = file.SelectedPrintType
            };
            // A file without a page size stores null paper dimensions.
            fileMetadataModel.PaperWidthMM = file.PrintedPageSize?.WidthMillimeters;
            fileMetadataModel.PaperHeightMM = file.PrintedPageSize?.HeightMillimeters;
            fileMetadataModel.AddDeskNumbers = file.AddNumbering;
            fileMetadataModel.DeskNumberPrefix = file.DeskNumberPrefix;
            // Missing copy numbering becomes a new default settings object, and missing label
            // values and total become 0, so these metadata fields are never written as null.
            fileMetadataModel.CopyNumbering = file.CopyNumbering ?? new CopyNumberingSettings();
            fileMetadataModel.FirstLabel = file.FirstLabel ?? 0;
            fileMetadataModel.FirstSubLabel = file.FirstSubLabel ?? 0;
            fileMetadataModel.TotalOverride = file.TotalOverride ?? 0;
            // Each file is written as soon as its model is built. If the metadata service throws,
            // the loop stops and the files before it stay written.
            _metadataService.WriteMetadataProperties(fileMetadataModel, file);
        }
    }
}
