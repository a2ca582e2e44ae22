/*
 * Seeds the database with reference data and default settings, and can run again on a seeded
 * database because each step checks for existing rows or settings before adding. Seed fixes the
 * order: families and their localized names, sections with names and abbreviations, instruments,
 * built-in papers, section print defaults, settings, quick instrumentations with display names,
 * print configurations, file-name components and canvas defaults. Later steps depend on earlier
 * ones: instruments need saved family and section ids, and print defaults and print configurations
 * need papers. Localized text is read from XML files embedded in the assembly and kept only for
 * the cultures in _supportedCultures. Each phase opens its own context from the factory, so it
 * reads what earlier phases saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Integrations;
using rallezo.Services.QuickInstrumentations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Abbreviation = rallezo.Domain.Entities.InstrumentAbbreviation;
using rallezo.Services.Canvas;
using rallezo.Services.Printing; 
using rallezo.Services.Printing.Models; 

namespace rallezo.Services.Settings;

/// <summary>
/// Holds the services Seed uses. The XML import methods are public and take a context and a culture
/// list as parameters, so a caller can also run them on a context it owns.
/// </summary>
public class SeedService
{
    /// <summary>
    /// Lowercase culture codes. The importers drop XML text whose culture is not in this list. Seed
    /// also writes the array to the SupportedLanguages setting on every run, so a change here
    /// reaches the stored setting on the next start.
    /// </summary>
    private readonly string[] _supportedCultures = { "en", "fr", "pl", "sv", "fi" };

    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    private readonly ILogger<SeedService> _logger;
    private readonly ISettingsService _settingsService;
    private readonly IFileNameComponentService _fileNameComponentService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private readonly IEditorService _editorService;
    
    private readonly IPrintService _printService;
    /// <summary>
    /// Next display index for a new instrument. It is static, so every SeedService instance shares
    /// it. SeedInstrumentsFromXmlAsync recomputes it from the database at its start, so a value
    /// left from an earlier call does not carry over.
    /// </summary>
    private static int _instrumentDisplayIndex;

    /// <summary>
    /// Only stores the injected services; nothing is seeded until Seed is called.
    /// </summary>
    public SeedService(
            IDbContextFactory<ApplicationDbContext> contextFactory,
            ILogger<SeedService> logger,
            ISettingsService settingsService,
            IFileNameComponentService fileNameComponentService,
            IQuickInstrumentationService quickInstrumentationService,
            IEditorService editorService,
            IPrintService printService
        )
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _settingsService = settingsService;
        _fileNameComponentService = fileNameComponentService;
        _quickInstrumentationService = quickInstrumentationService;
        _editorService = editorService;
        _printService = printService;
    }

    /// <summary>
    /// Runs every seeding phase in a fixed order, and reordering can break it. Instruments check
    /// family and section ids, print defaults look up an A3 paper, and print configurations read
    /// the single-printer name setting. Because each phase checks before adding, calling Seed on a
    /// seeded database only fills gaps and imports new translations.
    /// </summary>
    public async Task Seed()
    {
        using (ApplicationDbContext context = _contextFactory.CreateDbContext())
        {
            // Families are seeded all or nothing. If the table has any row, none of the nine fixed
            // families is added, even when some are missing.
            bool hasFamilies = context.Families.Any();

            if (!hasFamilies)
            {
                // The fixed ids come from the Families constants, so sections, instruments and XML
                // entries can refer to them. DisplayIndex 0 to 8 sets their order.
                context.Families.Add(new Family { Id = Families.WoodwindFamilyId, Name = "Woodwind", DisplayIndex = 0 });
                context.Families.Add(new Family { Id = Families.BrassFamilyId, Name = "Brass", DisplayIndex = 1 });
                context.Families.Add(new Family { Id = Families.PercussionFamilyId, Name = "Percussion", DisplayIndex = 2 });
                context.Families.Add(new Family { Id = Families.GuitarFamilyId, Name = "Guitar", DisplayIndex = 3 });
                context.Families.Add(new Family { Id = Families.HarpFamilyId, Name = "Harp", DisplayIndex = 4 });
                context.Families.Add(new Family { Id = Families.KeyboardFamilyId, Name = "Keyboard", DisplayIndex = 5 });
                context.Families.Add(new Family { Id = Families.StringsFamilyId, Name = "Strings", DisplayIndex = 6 });
                context.Families.Add(new Family { Id = Families.ScoreFamilyId, Name = "Score", DisplayIndex = 7 });
                context.Families.Add(new Family { Id = Families.SoloistFamilyId, Name = "Soloist", DisplayIndex = 8 });
                await context.SaveChangesAsync();
            }
        }

        // Must run after the families are saved, because ImportFamilyNamesFromXmlAsync skips any
        // family id not yet in the database.
        using (ApplicationDbContext context = await _contextFactory.CreateDbContextAsync())
        {
            await ImportFamilyNamesFromXmlAsync(context, _supportedCultures);
        }

        using (ApplicationDbContext context = _contextFactory.CreateDbContext())
        {
            // Same all-or-nothing rule as families: sections are added only when the table is
            // empty.
            bool hasSections = context.Sections.Any();

            if (!hasSections)
            {
                Family[] families = await context.Families.ToArrayAsync();
                
                // SectionWithinOrchestraIndex runs 1 to 19 in orchestral order, with Score at 0.
                // SectionDisplayIndex runs 0 to 19 and places Score at 18, just before Soloist.
                // Every section points at one of the families seeded above.
                context.Sections.Add(new Section { Id = Sections.FluteSectionId, LegacyName = "Flute", SectionWithinOrchestraIndex = 1, FamilyId = Families.WoodwindFamilyId, SectionDisplayIndex = 0});
                context.Sections.Add(new Section { Id = Sections.OboeSectionId, LegacyName = "Oboe", SectionWithinOrchestraIndex = 2, FamilyId = Families.WoodwindFamilyId, SectionDisplayIndex = 1 });
                context.Sections.Add(new Section { Id = Sections.ClarinetSectionId, LegacyName = "Clarinet", SectionWithinOrchestraIndex = 3, FamilyId = Families.WoodwindFamilyId, SectionDisplayIndex = 2 });
                context.Sections.Add(new Section { Id = Sections.SaxophoneSectionId, LegacyName = "Saxophone", SectionWithinOrchestraIndex = 4, FamilyId = Families.WoodwindFamilyId, SectionDisplayIndex = 3 });
                context.Sections.Add(new Section { Id = Sections.BassoonSectionId, LegacyName = "Bassoon", SectionWithinOrchestraIndex = 5, FamilyId = Families.WoodwindFamilyId, SectionDisplayIndex = 4 });
                context.Sections.Add(new Section { Id = Sections.HornSectionId, LegacyName = "Horn", SectionWithinOrchestraIndex = 6, FamilyId = Families.BrassFamilyId, SectionDisplayIndex = 5 });
                context.Sections.Add(new Section { Id = Sections.TrumpetSectionId, LegacyName = "Trumpet", SectionWithinOrchestraIndex = 7, FamilyId = Families.BrassFamilyId, SectionDisplayIndex = 6 });
                context.Sections.Add(new Section { Id = Sections.TromboneSectionId, LegacyName = "Trombone", SectionWithinOrchestraIndex = 8, FamilyId = Families.BrassFamilyId, SectionDisplayIndex = 7 });
                context.Sections.Add(new Section { Id = Sections.TubaSectionId, LegacyName = "Tuba", SectionWithinOrchestraIndex = 9, FamilyId = Families.BrassFamilyId, SectionDisplayIndex = 8 });
                context.Sections.Add(new Section { Id = Sections.TimpaniSectionId, LegacyName = "Timpani", SectionWithinOrchestraIndex = 10, FamilyId = Families.PercussionFamilyId, SectionDisplayIndex = 9 });
                context.Sections.Add(new Section { Id = Sections.PercussionSectionId, LegacyName = "Percussion", SectionWithinOrchestraIndex = 11, FamilyId = Families.PercussionFamilyId, SectionDisplayIndex = 10 });
                context.Sections.Add(new Section { Id = Sections.GuitarSectionId, LegacyName = "Guitar", SectionWithinOrchestraIndex = 12, FamilyId = Families.GuitarFamilyId, SectionDisplayIndex = 11 });
                context.Sections.Add(new Section { Id = Sections.HarpSectionId, LegacyName = "Harp", SectionWithinOrchestraIndex = 13, FamilyId = Families.HarpFamilyId, SectionDisplayIndex = 12 });
                context.Sections.Add(new Section { Id = Sections.KeyboardSectionId, LegacyName = "Keyboard", SectionWithinOrchestraIndex = 14, FamilyId = Families.KeyboardFamilyId, SectionDisplayIndex = 13 });
                context.Sections.Add(new Section { Id = Sections.ViolinSectionId, LegacyName = "Violin", SectionWithinOrchestraIndex = 15, FamilyId = Families.StringsFamilyId, SectionDisplayIndex = 14 });
                context.Sections.Add(new Section { Id = Sections.ViolaSectionId, LegacyName = "Viola", SectionWithinOrchestraIndex = 16, FamilyId = Families.StringsFamilyId, SectionDisplayIndex = 15 });
                context.Sections.Add(new Section { Id = Sections.CelloSectionId, LegacyName = "Cello", SectionWithinOrchestraIndex = 17 , FamilyId = Families.StringsFamilyId, SectionDisplayIndex = 16 });
                context.Sections.Add(new Section { Id = Sections.BassSectionId, LegacyName = "Bass", SectionWithinOrchestraIndex = 18, FamilyId = Families.StringsFamilyId, SectionDisplayIndex = 17 });
                context.Sections.Add(new Section { Id = Sections.ScoreSectionId, LegacyName = "Score", SectionWithinOrchestraIndex = 0, FamilyId = Families.ScoreFamilyId, SectionDisplayIndex = 18 });
                context.Sections.Add(new Section { Id = Sections.SoloistSectionId, LegacyName = "Soloist", SectionWithinOrchestraIndex = 19, FamilyId = Families.SoloistFamilyId, SectionDisplayIndex = 19 });
                await context.SaveChangesAsync();
            }
        }

        // Needs the sections saved above, since each name and abbreviation carries its section id.
        using (ApplicationDbContext context = await _contextFactory.CreateDbContextAsync())
        {
            await ImportSectionNamesAndAbbreviationsFromXmlAsync(context, _supportedCultures);
        }

        // Must follow both family and section seeding. SeedInstrumentsFromXmlAsync throws
        // ArgumentException for a new instrument whose family or section id is not in the
        // database.
        using (ApplicationDbContext context = _contextFactory.CreateDbContext())
        {
            await SeedInstrumentsFromXmlAsync(context, _supportedCultures);
        }

        using (var context = _contextFactory.CreateDbContext())
        {
            // Papers must exist before two later steps: the print defaults below look up the A3
            // paper id, and print configurations are created per paper.
            await EnsureBuiltInPapersAsync(context);
        }

        using (var context = _contextFactory.CreateDbContext())
        {
            // Defaults are created only when the table is empty. The display-name import further
            // down still runs on every call.
            if (!context.SectionPrintDefaults.Any())
            {
                var sections = await context.Sections.ToArrayAsync();

                // Takes the id of the first paper whose kind is A3; every default row below uses
                // it.
                var a3Id = context.Papers
                            .Where(p => p.PaperKind == PaperKind.A3)
                            .Select(p => p.Id)
                            .FirstOrDefault();


                // One row per section, each one folded copy on A3 without part numbers. Score is
                // the exception and prints Straight.
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Flute", SectionId = Sections.FluteSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Oboe", SectionId = Sections.OboeSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Clarinet", SectionId = Sections.ClarinetSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Saxophone", SectionId = Sections.SaxophoneSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Bassoon", SectionId = Sections.BassoonSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Horn", SectionId = Sections.HornSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Trumpet", SectionId = Sections.TrumpetSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Trombone", SectionId = Sections.TromboneSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Tuba", SectionId = Sections.TubaSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Timpani", SectionId = Sections.TimpaniSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Percussion", SectionId = Sections.PercussionSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Guitar", SectionId = Sections.GuitarSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Harp", SectionId = Sections.HarpSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Keyboard", SectionId = Sections.KeyboardSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Score", SectionId = Sections.ScoreSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Straight, DefaultPrintPartNumbers = false });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Soloist", SectionId = Sections.SoloistSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = false });
                // Violin has two rows with the same SectionId, told apart only by Name. The string
                // rows default to 8, 7, 6, 5 and 4 copies with part numbers printed. Names must
                // stay unique because ImportSectionPrintDefaultDisplayNamesFromXmlAsync keys a
                // dictionary by Name.
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Violin 1", SectionId = Sections.ViolinSectionId, PaperId = a3Id, DefaultNumCopies = 8, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = true });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Violin 2", SectionId = Sections.ViolinSectionId, PaperId = a3Id, DefaultNumCopies = 7, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = true });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Viola", SectionId = Sections.ViolaSectionId, PaperId = a3Id, DefaultNumCopies = 6, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = true });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Cello", SectionId = Sections.CelloSectionId, PaperId = a3Id, DefaultNumCopies = 5, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = true });
                context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Bass", SectionId = Sections.BassSectionId, PaperId = a3Id, DefaultNumCopies = 4, DefaultPrintType = PrintType.Fold, DefaultPrintPartNumbers = true });


                await context.SaveChangesAsync();
            }

            // Uses the same context and runs even when no defaults were added, so new translations
            // in the XML reach existing rows.
            await ImportSectionPrintDefaultDisplayNamesFromXmlAsync(context, _supportedCultures);
        }

        string supportedLanguagesKey = "LocalisationSettings.SupportedLanguages";

        // Unlike the other settings, this one is written on every run: created if missing,
        // otherwise overwritten with _supportedCultures.
        if (!await _settingsService.HasSettingAsync(supportedLanguagesKey))
        {
            await _settingsService.CreateSettingAsync(supportedLanguagesKey, _supportedCultures);
        }
        else
        {
            await _settingsService.UpdateSettingAsync(supportedLanguagesKey, _supportedCultures);
        }

        // The remaining settings are each passed with a default value to
        // CreateSettingIfNotInDatabaseAsync, one key at a time.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("LocalisationSettings.Language", "en");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("LocalisationSettings.LengthUnit", LengthUnit.Millimeter);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.FontColor", "#000000");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.Font", "Arial");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.FontSize", 26.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.IsBold", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.IsItalic", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.PagesToAddTo", PagesToAddTo.Front);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.Location", PageLocation.BottomRight);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.TotalStyle", TotalStyle.X1);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.LeftMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.TopMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.RightMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.BottomMarginMillimeters", 20.0);

        // Desk-number text and placement use the same default values as the default text settings
        // above, but under their own keys.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.FontColor", "#000000");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.Font", "Arial");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.FontSize", 26.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.IsBold", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.IsItalic", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.PagesToAddTo", PagesToAddTo.Front);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.Location", PageLocation.BottomRight);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.TotalStyle", TotalStyle.X1);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.LeftMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.TopMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.RightMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.BottomMarginMillimeters", 20.0);

        // Integration credentials default to empty strings. The first two integration flags start
        // false and the third starts true.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.HasAv", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvApiKey", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvEpicId", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvBaseUrl", "https://av2.artsvision.net");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvDetailSeparators", new[] { ".", "," });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvFallBackToMatchSectionByInstrumentName", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.HasDaniels", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.DanielsApiId", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.DanielsApiToken", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.HasZinfonia", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.ZinfoniaKey", "YOUR_ZINFONIA_KEY");
        // The default provider and layout are derived from flags read back after they were created
        // above. On a new database both flags read false, so the initial provider with Card layout
        // is passed. If HasAv is stored as true, its branch picks its provider with List layout
        // and the second flag is never read.
        LibraryDatabaseType defaultSearchProvider = LibraryDatabaseType.Zinfonia;
        SearchLayout searchLayout = SearchLayout.Card;
        if (await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasAv")) 
        {
            defaultSearchProvider = LibraryDatabaseType.ArtsVision;
            searchLayout = SearchLayout.List;
        }
        else if (await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels")) 
        { 
            defaultSearchProvider = LibraryDatabaseType.Daniels;
            searchLayout = SearchLayout.List;
        }
        // Both derived values still go through CreateSettingIfNotInDatabaseAsync like the other
        // settings, though they are computed on every run.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.DefaultSearchProvider", defaultSearchProvider);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.SearchLayout", searchLayout);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("PaginationSettings.DefaultDisplayMode", PaginationDisplayMode.Paginated);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PaginationSettings.DefaultImagePageSize", ImagePageSize.Large);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PaginationSettings.DisplayTwoPagePartsAsTwoUp", true);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("GeneralSettings.RenderPdfAnotations", true);
        // Separator and bracket lists are string arrays. Each left bracket sits at the same
        // position as its matching right bracket in the next setting, such as "(" at index 2 and
        // ")" at index 2.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.PrimaryInstrumentationSeparators", new[] { " - ", " — ", "_" });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.SecondaryInstrumentationSeparators", new[] { " " });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.TertiaryInstrumentationSeparators", new[] { ".", "," });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.LeftBrackets", new[] { "[", "{", "(", "<" });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.RightBrackets", new[] { "]", "}", ")", ">" });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.DoublingSymbols", new[] { "/", "&", "+", "=" });

        // Quick instrumentations must exist before their display names are imported and copied
        // below.
        await AddQuickInstrumentations();

        // Order matters. The XML import fills DisplayNames first, so
        // CopyDisplayNameToDisplayNamesAsync falls back to the single DisplayName only for rows
        // the XML left with null DisplayNames.
        using (ApplicationDbContext context = _contextFactory.CreateDbContext())
        {
            await ImportQuickInstrumentationDisplayNamesFromXmlAsync(context, _supportedCultures);
            await CopyDisplayNameToDisplayNamesAsync(context);
        }

        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SinglePrinterMode", true);
        // GetDefaultPrinter is awaited on every run, even when the setting already exists, because
        // the argument is evaluated before the call.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SinglePrinterModePrinterName", await _printService.GetDefaultPrinter());
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.PrintBumperHorn", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SingleFirstPageAccordion", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SaveToMetadataOnPrint", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.PreferMetadata", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.PrintFilesInReverseOrder", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.PrintCopiesInReverseOrder", false);

        using (var context = _contextFactory.CreateDbContext())
        {
            // Print configurations are created only when the table is empty. They need the papers
            // from EnsureBuiltInPapersAsync and the single-printer name setting created above.
            if (!context.PrintConfigurations.Any())
            {
                var papers = await context.Papers.ToArrayAsync();

                foreach (PaperUse paperUse in papers)
                {
                    // Reflection finds the paper's bool properties whose names appear in
                    // PaperUseModel.PrintTypeNames. A configuration is added for each such
                    // property whatever its current value, so each paper gets one row per listed
                    // print type.
                    var propertyNames = paperUse.GetType().GetProperties();
                    var boolProperties = propertyNames.Where(p => PaperUseModel.PrintTypeNames.Contains(p.Name) && p.PropertyType == typeof(bool));
                    foreach (var prop in boolProperties)
                    {
                        // Maps the property name to its PrintType value.
                        var printType = PaperUseModel.PrintTypeLookUp[prop.Name];
                        // Both printer names are fetched for every row: the multi-printer one from
                        // GetDefaultPrinter and the single-printer one from the stored setting.
                        // All rows therefore start with the printer chosen at that moment.
                        context.PrintConfigurations.Add(
                            new PrintConfiguration 
                            { 
                                Id = Guid.NewGuid(), 
                                PrintType = printType, 
                                PaperId = paperUse.Id, 
                                MultiPrinterModePrinterName = await _printService.GetDefaultPrinter(), 
                                SinglePrinterModePrinterName = await _settingsService.ReadSettingAsync<string>("PrintSettings.SinglePrinterModePrinterName")
                            });
                    }
                    
                }
                // One save covers every configuration of every paper.
                await context.SaveChangesAsync();
            }
        }
        // FileNameComponent defaults
        using (ApplicationDbContext context = _contextFactory.CreateDbContext())
        {
            // The default file-name template is seeded only when the table is empty. The named
            // components checked one by one further down are added separately, so databases seeded
            // earlier also receive them.
            if (!context.FileNameComponents.Any())
            {
                // Values are display indices. Together with the punctuation list below they fill 0
                // to 27 with no gaps or repeats. The order starts SectionWithinOrchestraNumber
                // (0), "-" (1), PlayerWithinSectionNumber (2), "_" (3), ComposerLastName (4), ","
                // (5), space (6), ComposerFirstName (7), and runs on to "_" (26) and
                // PartInstruments (27). PlayerWithinOrchestraNumber gets -1 and is the only
                // component here left out of use.
                var propertiesToAdd = new Dictionary<string, int>
                {
                    { "SectionWithinOrchestraNumber", 0 },
                    { "PlayerWithinOrchestraNumber", -1 },
                    { "PlayerWithinSectionNumber", 2 },
                    { "PartInstruments", 27 },
                    { "ComposerLastName", 4 },
                    { "ComposerFirstName", 7 },
                    { "ArrangerLastName", 11 },
                    { "ArrangerFirstName", 14 },
                    { "OrchestratorLastName", 18 },
                    { "OrchestratorFirstName", 21 },
                    { "Title", 23 },
                    { "Edition", 25 },
                    { "ArrLabel", 9 },
                    { "OrchLabel", 16 },
                };

                foreach (KeyValuePair<string, int> property in propertiesToAdd)
                {
                    // Each token is the key in angle brackets, so Title becomes <Title>. InUse is
                    // false only for display index -1.
                    context.FileNameComponents.Add(new FileNameComponent
                    {
                        Id = Guid.NewGuid(),
                        DisplayText = $"{property.Key}",
                        Token = $"<{property.Key}>",
                        DisplayIndex = property.Value,
                        IsPunctuation = false,
                        InUse = property.Value == -1 ? false : true
                    });
                }

                // The named components are saved before the punctuation rows are added.
                await context.SaveChangesAsync();

                // Punctuation is listed out of order; only DisplayIndex places it. The same token
                // appears several times because each occurrence is its own row at its own position
                // in the template.
                var punctuationToAdd = new List<(string Token, int DisplayIndex)>
                {
                    ("_", 22),
					(" ", 10),
					(" ", 6),
					(" ", 17),
					(",", 12),
					("-", 1),
					(",", 5),
					("_", 3),
					("_", 15),
					("_", 8),
					("_", 24),
					("_", 26),
                    (" ", 20),
					(",", 19),
					(" ", 13),
                };

                foreach (var punctuation in punctuationToAdd)
                {
                    context.FileNameComponents.Add(new FileNameComponent
                    {
                        Id = Guid.NewGuid(),
                        DisplayText = punctuation.Token == " " ? "Space" : punctuation.Token,
                        Token = punctuation.Token,
                        DisplayIndex = punctuation.DisplayIndex,
                        IsPunctuation = true,
                        InUse = true
                    });
                }

                await context.SaveChangesAsync();
            }

            // The four components below are looked up by DisplayText, so each is added once even
            // across repeated runs. They start at DisplayIndex -1 with InUse false, outside the
            // default template.
            string numberingSuffix = "NumberingSuffix";
            if (!context.FileNameComponents.Any(fc => fc.DisplayText == numberingSuffix))
            {
                context.FileNameComponents.Add(new FileNameComponent
                {
                    Id = Guid.NewGuid(),
                    DisplayText = numberingSuffix,
                    Token = $"<{numberingSuffix}>",
                    DisplayIndex = -1,
                    IsPunctuation = false,
                    InUse = false
                });

                // Each of these components is saved on its own as soon as it is added.
                await context.SaveChangesAsync();
            }

            string workNumber = "WorkNumber";
            if (!context.FileNameComponents.Any(fc => fc.DisplayText == workNumber))
            {
                context.FileNameComponents.Add(new FileNameComponent
                {
                    Id = Guid.NewGuid(),
                    DisplayText = workNumber,
                    Token = $"<{workNumber}>",
                    DisplayIndex = -1,
                    IsPunctuation = false,
                    InUse = false
                });

                await context.SaveChangesAsync();
            }

            string season = "Season";
            if (!context.FileNameComponents.Any(fc => fc.DisplayText == season))
            {
                context.FileNameComponents.Add(new FileNameComponent
                {
                    Id = Guid.NewGuid(),
                    DisplayText = season,
                    Token = $"<{season}>",
                    DisplayIndex = -1,
                    IsPunctuation = false,
                    InUse = false
                });

                await context.SaveChangesAsync();
            }

            string series = "Series";
            if (!context.FileNameComponents.Any(fc => fc.DisplayText == series))
            {
                context.FileNameComponents.Add(new FileNameComponent
                {
                    Id = Guid.NewGuid(),
                    DisplayText = series,
                    Token = $"<{series}>",
                    DisplayIndex = -1,
                    IsPunctuation = false,
                    InUse = false
                });

                await context.SaveChangesAsync();
            }
        }

        // The PartAbbreviations component is added through the component service rather than
        // directly on a context here.
        await _fileNameComponentService.AddFileNameComponentIfNotExistsAsync("PartAbbreviations");

        // The label settings point at the <OrchLabel> and <ArrLabel> tokens seeded in the template
        // above, using fixed ids from Ids.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.OrchText", new FileNameComponentModel { Id = Ids.OrchTextId, DisplayText = $"Orch.", Token = $"<OrchLabel>" });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.ArrText", new FileNameComponentModel { Id = Ids.ArrTextId, DisplayText = $"Arr.", Token = $"<ArrLabel>" });
        // Each call passes four things: an old PadZeros key, a new Style key, a map from the old
        // bool to a style (false to Arabic, true to ArabicPaddedWithZeros) and a default. Section
        // and orchestra-player numbers default to padded; the player-within-section number
        // defaults to plain Arabic.
        await _settingsService.MigrateOrCreateSettingAsync("FileSettings.SectionNumberPadZeros", "FileSettings.SectionNumberStyle", new Dictionary<bool, FileNameNumberStyle> { { false, FileNameNumberStyle.Arabic }, { true, FileNameNumberStyle.ArabicPaddedWithZeros } }, FileNameNumberStyle.ArabicPaddedWithZeros);
        await _settingsService.MigrateOrCreateSettingAsync("FileSettings.PlayerWithinOrchestraNumberPadZeros", "FileSettings.PlayerWithinOrchestraNumberStyle", new Dictionary<bool, FileNameNumberStyle> { { false, FileNameNumberStyle.Arabic }, { true, FileNameNumberStyle.ArabicPaddedWithZeros } }, FileNameNumberStyle.ArabicPaddedWithZeros);
        await _settingsService.MigrateOrCreateSettingAsync("FileSettings.PlayerWithinSectionNumberPadZeros", "FileSettings.PlayerWithinSectionNumberStyle", new Dictionary<bool, FileNameNumberStyle> { { false, FileNameNumberStyle.Arabic }, { true, FileNameNumberStyle.ArabicPaddedWithZeros } }, FileNameNumberStyle.Arabic);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.DoublingText", " Doubling ");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.InstrumentAndNumberSeparator", " ");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.PlayerWithinOrchestraNumberStartNumber", 1);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.UseRomanPartNumbers", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.OverdubAbbreviation", "OD");

        // Canvas defaults are left to the editor service.
        await _editorService.CreateDefaultCanvasObjectsIfRequiredAsync();

        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.FirstName", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.LastName", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.Email", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.Phone", "");

        // The type argument is written out because a bare null gives the compiler no type to
        // infer; the DateTime? setting below needs the same.
        await _settingsService.CreateSettingIfNotInDatabaseAsync<Guid?>("UserCacheSettings.UserId", null);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("UserCacheSettings.ProfileSubmittedByUser", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("UserCacheSettings.FirstName", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("UserCacheSettings.LastName", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("UserCacheSettings.Email", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("UserCacheSettings.Phone", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("UserCacheSettings.PreferredName", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("UserCacheSettings.Company", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync<DateTime?>("UserCacheSettings.LastUpdatedUtc", null);

    }

    /// <summary>
    /// The resource name is the embedded-resources namespace plus the file name, such as
    /// rallezo.Services.EmbeddedResources.Sections.xml. GetManifestResourceStream returns null when
    /// no such resource exists, and each importer then returns without changes.
    /// </summary>
    public Stream? GetResourceTextFile(string filename) =>
        GetType().Assembly.GetManifestResourceStream($"rallezo.Services.EmbeddedResources.{filename}");

    /// <summary>
    /// Adds section names and abbreviations from Sections.xml for each supported culture, keyed by
    /// the section id in each element. All additions are saved together at the end.
    /// </summary>
    public async Task ImportSectionNamesAndAbbreviationsFromXmlAsync(ApplicationDbContext dbContext, IEnumerable<string> supportedCultures)
    {
        using var xmlStream = GetResourceTextFile("Sections.xml");
        if (xmlStream == null) return;

        var xmlDoc = XDocument.Load(xmlStream);
        var sectionElements = xmlDoc.Root.Elements("Section");

        foreach (var sectionElement in sectionElements)
        {
            // Guid.Parse throws FormatException if the SectionId text is not a valid GUID, which
            // stops the whole import before anything is saved.
            var sectionId = Guid.Parse(sectionElement.Element("SectionId").Value);

            foreach (var culture in supportedCultures)
            {
                // A section and culture pair is skipped if either a name or an abbreviation
                // already exists for it. For example, if an English abbreviation was added by
                // hand, no English names are imported for that section either.
                bool nameExists = await dbContext.SectionNames.AnyAsync(n => n.SectionId == sectionId && n.Culture == culture);
                bool abbrExists = await dbContext.SectionAbbreviations.AnyAsync(a => a.SectionId == sectionId && a.Culture == culture);
                if (nameExists || abbrExists) continue;

                var namesElement = sectionElement.Element("Names");
                var abbreviationsElement = sectionElement.Element("Abbreviations");
                // The culture attribute must equal the supported code exactly, so culture="EN"
                // does not match "en". Several names per culture are allowed, such as singular and
                // plural forms.
                var nameElements = namesElement?.Elements("Name").Where(e => e.Attribute("culture")?.Value == culture);
                var abbrElements = abbreviationsElement?.Elements("Abbreviation").Where(e => e.Attribute("culture")?.Value == culture);

                if (nameElements != null)
                {
                    foreach (var nameElement in nameElements)
                    {
                        // Only the exact text "true" sets these flags; any other value or a
                        // missing attribute gives false.
                        bool isPlural = nameElement.Attribute("plural")?.Value == "true";
                        bool isDefault = nameElement.Attribute("isDefault")?.Value == "true";
                        // The row id comes from the XML, so the same text keeps the same id
                        // wherever it is seeded.
                        Guid.TryParse(nameElement.Attribute("id")?.Value, out Guid nameId);
                        // Surrounding whitespace from the XML layout is trimmed before storing.
                        var name = nameElement.Value.Trim();

                        dbContext.SectionNames.Add(new SectionName
                        {
                            Id = nameId,
                            Name = name,
                            SectionId = sectionId,
                            Culture = culture,
                            IsPlural = isPlural,
                            IsDefault = isDefault
                        });
                    }
                }

                if (abbrElements != null)
                {
                    foreach (var abbrElement in abbrElements)
                    {
                        var name = abbrElement.Value.Trim();
                        bool isDefault = abbrElement.Attribute("isDefault")?.Value == "true";
                        Guid.TryParse(abbrElement.Attribute("id")?.Value, out Guid abbrId);

                        dbContext.SectionAbbreviations.Add(new SectionAbbreviation
                        {
                            Id = abbrId,
                            Name = name,
                            SectionId = sectionId,
                            Culture = culture,
                            IsDefault = isDefault
                        });
                    }
                }
            }
        }
        // A single save writes every name and abbreviation added for all sections.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Adds instruments from Instruments.xml that are not yet in the database, then adds any of
    /// their names and abbreviations whose ids are new. It saves after each instrument, so later
    /// lookups see earlier rows. Existing instruments are never changed, but they still receive
    /// names or abbreviations newly added to the XML.
    /// </summary>
    public async Task SeedInstrumentsFromXmlAsync(ApplicationDbContext dbContext, IEnumerable<string> supportedCultures)
    {
        using var xmlStream = GetResourceTextFile("Instruments.xml");
        if (xmlStream == null) return;

        var xmlDoc = XDocument.Load(xmlStream);
        var instrumentElements = xmlDoc.Root?.Elements("Instrument");
        // A file with no root element or no Instrument elements leaves the database unchanged.
        if (instrumentElements == null || !instrumentElements.Any()) return;

        // The valid ids are read once here, which is why families and sections must be saved
        // before this runs.
        Guid[] validFamilyIds = await dbContext.Families.Select(f => f.Id).ToArrayAsync();
        Guid[] validSectionIds = await dbContext.Sections.Select(s => s.Id).ToArrayAsync();
        // Continues numbering after the highest existing DisplayIndex; the nullable cast makes
        // MaxAsync return null on an empty table. With instruments up to index 41, the next new
        // one gets 42. With no instruments, null becomes -1 and the first gets 0.
        _instrumentDisplayIndex = (await dbContext.Instruments.Select(i => (int?)i.DisplayIndex).MaxAsync() ?? -1) + 1;

        foreach (var instrumentElement in instrumentElements)
        {
            Guid instrumentId = Guid.Parse(instrumentElement.Element("InstrumentId").Value);
            Guid familyId = Guid.Parse(instrumentElement.Element("FamilyId").Value);
            Guid sectionId = Guid.Parse(instrumentElement.Element("SectionId").Value);
            // A missing UIC element reads as 0; a value that is present but not numeric makes
            // int.Parse throw.
            int uic = int.Parse(instrumentElement.Element("UIC")?.Value ?? "0");

            // Presence is decided by id alone, so the family, section and UIC of an existing
            // instrument are never updated from the XML.
            bool instrumentExists = await dbContext.Instruments.AnyAsync(i => i.Id == instrumentId);

            if (!instrumentExists)
            {
                // Only new instruments are checked. An unknown family or section id throws and
                // ends the import, while rows saved for earlier instruments stay in the database.
                if (!validFamilyIds.Contains(familyId))
                    throw new ArgumentException($"Family id not in db {familyId}");

                if (!validSectionIds.Contains(sectionId))
                    throw new ArgumentException($"Section id not in db {sectionId}");

                var instrument = new Instrument
                {
                    Id = instrumentId,
                    FamilyId = familyId,
                    SectionId = sectionId,
                    UIC = uic,
                    DisplayIndex = _instrumentDisplayIndex
                };
                dbContext.Instruments.Add(instrument);
                // The save happens before the counter is bumped, so an index is only used up by an
                // instrument that was stored.
                await dbContext.SaveChangesAsync();
                _instrumentDisplayIndex++;
            }

            // Parse given names as an array of (Id, Name, IsPlural, IsDefault, Culture) tuples
            var namesElement = instrumentElement.Element("Names");
            // When the Names element is missing, the null-conditional chain yields null and the
            // empty array below is used instead.
            var givenNames = namesElement?.Elements("Name")
                .Select(n =>
                {
                    // A missing culture attribute counts as English, and the code is lowercased
                    // before the supported-culture filter. So culture="FR" becomes "fr" and is
                    // kept, while culture="de" is dropped.
                    string culture = (n.Attribute("culture")?.Value ?? "en").ToLowerInvariant();
                    // Each name needs an id attribute holding a valid GUID, or the import throws.
                    // The nullable bool casts use XML boolean parsing, so a missing flag is false
                    // and "1" also reads as true.
                    return (
                        Id: Guid.Parse(n.Attribute("id").Value),
                        Name: n.Value,
                        IsPlural: ((bool?)n.Attribute("plural")).GetValueOrDefault(),
                        IsDefault: ((bool?)n.Attribute("isDefault")).GetValueOrDefault(),
                        Culture: culture
                    );
                })
                .Where(x => supportedCultures.Contains(x.Culture))
                .ToArray()
                ?? Array.Empty<(Guid Id, string Name, bool IsPlural, bool IsDefault, string Culture)>();

            var abbreviationsElement = instrumentElement.Element("Abbreviations");
            var givenAbbreviations = abbreviationsElement?.Elements("Abbreviation")
                .Select(a =>
                {
                    // Abbreviation cultures are also trimmed before lowercasing, so " sv " is
                    // accepted as "sv". Abbreviation and name text is stored as written.
                    string culture = (a.Attribute("culture")?.Value ?? "en").Trim().ToLowerInvariant();
                    return (
                        Id: Guid.Parse(a.Attribute("id").Value),
                        Name: a.Value, 
                        IsDefault: ((bool?)a.Attribute("isDefault")).GetValueOrDefault(),
                        Culture: culture
                    );
                })
                .Where(x => supportedCultures.Contains(x.Culture))
                .ToArray() 
                ?? Array.Empty<(Guid Id, string Name, bool IsDefault, string Culture)>();

            // Query all existing ids in one go for faster lookup
            Guid[] existingNameIds = await dbContext.InstrumentNames.Select(n => n.Id).ToArrayAsync();
            // Ids are fetched again for each instrument, after the previous instrument was saved,
            // so ids added earlier in this run are skipped as well.
            Guid[] existingAbbrevIds = await dbContext.InstrumentAbbreviations.Select(a => a.Id).ToArrayAsync();

            // Only ids not yet stored are added, so running the seed again adds nothing twice and
            // leaves existing text, including edits, untouched. Matching is by id, not by name or
            // culture.
            var newNames = givenNames
                .Where(x => !existingNameIds.Contains(x.Id))
                .Select(x => new InstrumentName
                {
                    Id = x.Id,
                    InstrumentId = instrumentId,
                    Name = x.Name,
                    Culture = x.Culture,
                    IsDefault = x.IsDefault,
                    IsPlural = x.IsPlural
                })
                .ToArray();
            if (newNames.Any())
                dbContext.InstrumentNames.AddRange(newNames);

            var newAbbrs = givenAbbreviations
                .Where(x => !existingAbbrevIds.Contains(x.Id))
                .Select(x => new Abbreviation
                {
                    Id = x.Id,
                    InstrumentId = instrumentId,
                    Name = x.Name,
                    Culture = x.Culture,
                    IsDefault = x.IsDefault
                })
                .ToArray();
            if (newAbbrs.Any())
                dbContext.InstrumentAbbreviations.AddRange(newAbbrs);

            // Saves this instrument's names and abbreviations. It runs for every element, even
            // when nothing was added.
            await dbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Adds localized family names from Families.xml for families already in the database, using
    /// the same id-based rule as instrument names. It saves once per family.
    /// </summary>
    public async Task ImportFamilyNamesFromXmlAsync(ApplicationDbContext dbContext, IEnumerable<string> supportedCultures)
    {
        using var xmlStream = GetResourceTextFile("Families.xml");
        if (xmlStream == null) return;

        var xmlDoc = XDocument.Load(xmlStream);
        var familyElements = xmlDoc.Root?.Elements("Family");
        if (familyElements == null || !familyElements.Any()) return;

        foreach (var xmlFamily in familyElements)
        {
            Guid familyId = Guid.Parse(xmlFamily.Element("FamilyId").Value);

            // Families are never created here; an XML family without a database row is skipped.
            bool familyExists = await dbContext.Families.AnyAsync(f => f.Id == familyId);
            if (!familyExists)
                continue;

            // Parse given names as an array of (Id, Name, IsPlural, IsDefault, Culture) tuples
            var namesElement = xmlFamily.Element("Names");

            var givenNames = namesElement?.Elements("Name")
                .Select(n =>
                {
                    // Parsed the same way as instrument names: a missing culture means "en", codes
                    // are lowercased, and names in unsupported cultures are dropped.
                    string culture = (n.Attribute("culture")?.Value ?? "en").ToLowerInvariant();
                    return (
                        Id: Guid.Parse(n.Attribute("id").Value),
                        Name: n.Value,
                        IsPlural: ((bool?)n.Attribute("plural")).GetValueOrDefault(),
                        IsDefault: ((bool?)n.Attribute("isDefault")).GetValueOrDefault(),
                        Culture: culture
                    );
                })
                .Where(x => supportedCultures.Contains(x.Culture))
                .ToArray() ?? Array.Empty<(Guid Id, string Name, bool IsPlural, bool IsDefault, string Culture)>();



            // Query all existing ids in one go for faster lookup
            Guid[] existingNameIds = await dbContext.FamilyNames.Select(n => n.Id).ToArrayAsync();

            // A name whose id is already stored is left as it is, so edits survive repeated
            // seeding.
            var filteredNames = givenNames
                .Where(x => !existingNameIds.Contains(x.Id))
                .Select(x => new FamilyName
                {
                    Id = x.Id,
                    FamilyId = familyId,
                    Name = x.Name,
                    Culture = x.Culture,
                    IsDefault = x.IsDefault,
                    IsPlural = x.IsPlural
                })
                .ToArray();

            // Rows are added only when at least one name is new.
            if (filteredNames.Any())
                dbContext.FamilyNames.AddRange(filteredNames);

            await dbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Creates twelve quick instrumentations with fixed ids and positions 0 to 11. The first seven
    /// name a setting key under InstrumentationSettings. The last five, each for a single string
    /// section, pass "na" in that place and a final false argument.
    /// </summary>
    private async Task AddQuickInstrumentations()
    {
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultOrchestraInstrumentationId, "InstrumentationSettings.DefaultOrchestraInstrumentation", "Orchestra", "F12B", 0, true, "3[1.2.p] 3[1.2.ca] 3[1.2.bcl] 3[1.2.cbsn] - 4 3 3 1 - asx - t+3 - egtr - hp - pno/cel - str[2 1 1 1]");
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultStringInstrumentationId, "InstrumentationSettings.DefaultStringInstrumentation", "Strings", "F15F", 1, true, "0 0 0 0 - 0 0 0 0 - str[2 1 1 1]");
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultWBPInstrumentationId, "InstrumentationSettings.DefaultWBPInstrumentation", "WBP", "F12C", 2, true, "3[1.2.p] 3[1.2.ca] 3[1.2.bcl] 3[1.2.cbsn] - 4 3 3 1 - timp+3 - hp - str[0 0 0 0]");
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultWoodwindInstrumentationId, "InstrumentationSettings.DefaultWoodwindInstrumentation", "Woodwind", "F13D", 3, true, "3[1.2.p] 3[1.2.ca] 3[1.2.bcl] 3[1.2.cbsn] - 0 0 0 0 - str[0 0 0 0]");
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultBrassInstrumentationId, "InstrumentationSettings.DefaultBrassInstrumentation", "Brass", "F15C", 4, true, "0 0 0 0 - 4 3 3 1 - str[0 0 0 0]");
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultPercussionInstrumentationId, "InstrumentationSettings.DefaultPercussionInstrumentation", "Percussion", "F15A", 5, true, "0 0 0 0 - 0 0 0 0 - timp+3 - str[0 0 0 0]");
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultHarpInstrumentationId, "InstrumentationSettings.DefaultHarpInstrumentation", "Harp", "F12B", 6, true, "0 0 0 0 - 0 0 0 0 - hp - str[0 0 0 0]");
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultViolin1InstrumentationId, "na", "Violin 1", "F15F", 7, true, "0 0 0 0 - 0 0 0 0 - str[1 0 0 0]", false);
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultViolin2InstrumentationId, "na", "Violin 2", "F15F", 8, true, "0 0 0 0 - 0 0 0 0 - str[1 0 0 0]", false);
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultViolaInstrumentationId, "na", "Viola", "F15F", 9, true, "0 0 0 0 - 0 0 0 0 - str[0 1 0 0]", false);
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultCelloInstrumentationId, "na", "Cello", "F11B", 10, true, "0 0 0 0 - 0 0 0 0 - str[0 0 1 0]", false);
        await _quickInstrumentationService.AddQuickInstrumentationFromSettingIfRequired(InstrumentationSettings.DefaultBassInstrumentationId, "na", "Bass", "F10F", 11, true, "0 0 0 0 - 0 0 0 0 - str[0 0 0 1]", false);
    }

    /// <summary>
    /// Fills the DisplayNames dictionary of existing quick instrumentations from
    /// QuickInstrumentations.xml. A culture is added only when the dictionary has no entry for it,
    /// so entries already present are never overwritten.
    /// </summary>
    public async Task ImportQuickInstrumentationDisplayNamesFromXmlAsync(ApplicationDbContext dbContext, IEnumerable<string> supportedCultures)
    {
        using var xmlStream = GetResourceTextFile("QuickInstrumentations.xml");
        if (xmlStream == null) return;

        var xmlDoc = XDocument.Load(xmlStream);
        var dbInstrumentations = await dbContext.QuickInstrumentations.ToArrayAsync();
        // Keys come from Guid.ToString(), which yields lowercase hyphenated text, so an XML Id
        // must be written in that exact form to match.
        var idLookup = dbInstrumentations.ToDictionary(i => i.Id.ToString(), i => i);

        foreach (var xmlInstr in xmlDoc.Root.Elements("QuickInstrumentation"))
        {
            var idStr = xmlInstr.Element("Id")?.Value;
            // XML entries without an id, or without a matching row, are ignored; no rows are
            // created here.
            if (string.IsNullOrEmpty(idStr) || !idLookup.ContainsKey(idStr))
            {
                // skip if no match
                continue;
            }
            var entity = idLookup[idStr];

            var namesElement = xmlInstr.Element("Names");
            if (namesElement == null) continue;

            // Copies the stored dictionary into a case-insensitive one, so an existing "EN" key
            // blocks a new "en" entry. A null dictionary starts empty.
            var updatedNames = new Dictionary<string, string>(entity.DisplayNames ?? new(), StringComparer.OrdinalIgnoreCase);
            bool changed = false;

            foreach (var nameElem in namesElement.Elements("Name"))
            {
                var culture = nameElem.Attribute("culture")?.Value;
                // The culture must equal one of the supported codes exactly; unlike the instrument
                // importer, nothing is lowercased here.
                if (string.IsNullOrWhiteSpace(culture) || !supportedCultures.Contains(culture)) continue;

                // When the XML has two names for the same culture, the first wins, because the
                // second finds the key already present.
                if (!updatedNames.ContainsKey(culture))
                {
                    updatedNames[culture] = nameElem.Value;
                    changed = true;
                }
            }

            if (changed)
            {
                // Assigns the new dictionary and flags the property as modified so SaveChanges
                // writes the column. Rows that gained no culture are left untouched.
                entity.DisplayNames = updatedNames;
                dbContext.Entry(entity).Property(e => e.DisplayNames).IsModified = true;
            }
        }

        await dbContext.SaveChangesAsync();
    }
    /// <summary>
    /// Same merge as the quick-instrumentation import, but rows are matched by their Name against
    /// the NameId text in SectionPrintDefaultNames.xml. For example, a Section element with NameId
    /// "Violin 2" updates only the row named Violin 2.
    /// </summary>
    public async Task ImportSectionPrintDefaultDisplayNamesFromXmlAsync(ApplicationDbContext dbContext, IEnumerable<string> supportedCultures)
    {
        using var xmlStream = GetResourceTextFile("SectionPrintDefaultNames.xml");
        if (xmlStream == null) return;

        var xmlDoc = XDocument.Load(xmlStream);
        var dbSectionPrintDefaults = await dbContext.SectionPrintDefaults.ToArrayAsync();
        // ToDictionary throws ArgumentException if two rows share a Name, so print-default names
        // must stay unique. Renaming a row also breaks its link to its XML entry.
        var idLookup = dbSectionPrintDefaults.ToDictionary(i => i.Name, i => i);

        foreach (var xmlSection in xmlDoc.Root.Elements("Section"))
        {
            var idStr = xmlSection.Element("NameId")?.Value;
            if (string.IsNullOrEmpty(idStr) || !idLookup.ContainsKey(idStr))
            {
                // skip if no match
                continue;
            }
            var entity = idLookup[idStr];

            var namesElement = xmlSection.Element("Names");
            if (namesElement == null) continue;

            // Existing translations are kept and new cultures are only added, compared
            // case-insensitively, as in the quick-instrumentation import.
            var updatedNames = new Dictionary<string, string>(entity.DisplayNames ?? new(), StringComparer.OrdinalIgnoreCase);
            bool changed = false;

            foreach (var nameElem in namesElement.Elements("Name"))
            {
                var culture = nameElem.Attribute("culture")?.Value;
                if (string.IsNullOrWhiteSpace(culture) || !supportedCultures.Contains(culture)) continue;

                if (!updatedNames.ContainsKey(culture))
                {
                    updatedNames[culture] = nameElem.Value;
                    changed = true;
                }
            }

            if (changed)
            {
                entity.DisplayNames = updatedNames;
                dbContext.Entry(entity).Property(e => e.DisplayNames).IsModified = true;
            }
        }

        // One save writes every row flagged as modified above.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Gives each quick instrumentation that still has no DisplayNames an English entry taken from
    /// DisplayName. Rows with an empty DisplayName or an existing dictionary are skipped. For
    /// example, a row with DisplayName "Brass" and null DisplayNames gets { "en": "Brass" }.
    /// </summary>
    public async Task CopyDisplayNameToDisplayNamesAsync(ApplicationDbContext dbContext)
    {
        foreach (var quickInstrumentation in await dbContext.QuickInstrumentations.Where(qi => qi.DisplayNames == null && !string.IsNullOrEmpty(qi.DisplayName)).ToArrayAsync())
        {
            quickInstrumentation.DisplayNames = new Dictionary<string, string> { { "en", quickInstrumentation.DisplayName } };
        }
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Makes sure every definition in BuiltInPapers.All has a row. An existing paper matches by id
    /// or by BuiltInKey, compared ordinally, and all changes are saved once at the end.
    /// </summary>
    private static async Task EnsureBuiltInPapersAsync(ApplicationDbContext context, CancellationToken cancellationToken = default)
    {
        var papers = await context.Papers.ToListAsync(cancellationToken);

        foreach (var definition in BuiltInPapers.All)
        {
            var existingPaper = papers.FirstOrDefault(paper =>
                paper.Id == definition.Id || string.Equals(paper.BuiltInKey, definition.BuiltInKey, StringComparison.Ordinal));

            // A matched paper keeps its name, size and options but is marked built-in again with
            // the definition's key. A paper found by id gets its key restored; one found by key is
            // set non-custom.
            if (existingPaper is not null)
            {
                existingPaper.BuiltInKey = definition.BuiltInKey;
                existingPaper.IsCustom = false;
                continue;
            }

            // A new built-in paper takes its size and print options from the definition, with
            // PaperType Undefined.
            var newPaper = new PaperUse
            {
                Id = definition.Id,
                BuiltInKey = definition.BuiltInKey,
                Name = definition.Name,
                PaperKind = definition.PaperKind,
                WidthMm = definition.WidthMm,
                HeightMm = definition.HeightMm,
                PaperType = PaperType.Undefined,
                IsCustom = false,
                Single = definition.Single,
                DoubleLong = definition.DoubleLong,
                DoubleShort = definition.DoubleShort,
                TwoUp = definition.TwoUp,
                Booklet = definition.Booklet
            };

            context.Papers.Add(newPaper);
            // Adding to the local list lets a later definition with the same id or key match this
            // new paper instead of creating a second row.
            papers.Add(newPaper);
        }

        // Saves the new papers together with the updated key and custom flag on matched ones.
        await context.SaveChangesAsync(cancellationToken);
    }
}
