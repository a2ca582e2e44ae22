/*
 * Fills the database with the app's starting data and brings older databases up to date, and every
 * step can be repeated: rows are added only when their table is empty or their id, key or culture
 * is not yet present. The instrument-library steps take the caller's context and must run in
 * order, because families and sections are saved before the XML-driven names, instruments and
 * section memberships that refer to them. Localised names come from embedded XML resources, read
 * through GetResourceTextFile and filtered by the shared list of supported cultures. Settings,
 * file-name components, quick instrumentations and canvas defaults go through injected services,
 * while print configurations and file naming open their own contexts from the factory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Canvas;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Integrations;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;
using Avalonia.Threading;
using rallezo.Services.Ensembles.BuiltIn;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.QuickInstrumentations.BuiltIn;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.Settings;

/// <summary>
/// Holds no state of its own beyond the injected services and the fixed culture list, so one
/// instance can run any seeding step. The public Seed methods are separate entry points. Their only
/// ordering needs come from data one step reads from another, such as print configurations reading
/// the stored papers and the single-printer setting.
/// </summary>
public class SeedService
{

    /// <summary>
    /// The steps that take no context argument use this to open a short-lived context of their own.
    /// The steps that receive an ApplicationDbContext work in the caller's context and leave its
    /// lifetime to the caller.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    private readonly ILogger<SeedService> _logger;
    private readonly ISettingsService _settingsService;
    private readonly IFileNameComponentService _fileNameComponentService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private readonly IEditorService _editorService;
    private readonly IPrintService _printService;
    private readonly ISectionNamingGroupService _sectionNamingGroupService;
    /// <summary>
    /// These lower-case culture keys are shared by every XML import, by the instrument overload
    /// without a culture argument and by the stored SupportedLanguages setting. The instrument and
    /// family imports lower-case the XML culture before matching. The section,
    /// quick-instrumentation and print-default imports compare the attribute exactly as written, so
    /// an entry marked FR is skipped by those three.
    /// </summary>
    private readonly string[] _supportedCultures = new[] { "en", "fr", "pl", "sv", "fi" };

    public SeedService(
        IDbContextFactory<ApplicationDbContext> contextFactory,
        ILogger<SeedService> logger,
        ISettingsService settingsService,
        IFileNameComponentService fileNameComponentService,
        IQuickInstrumentationService quickInstrumentationService,
        IEditorService editorService,
        IPrintService printService,
        ISectionNamingGroupService sectionNamingGroupService)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _settingsService = settingsService;
        _fileNameComponentService = fileNameComponentService;
        _quickInstrumentationService = quickInstrumentationService;
        _editorService = editorService;
        _printService = printService;
        _sectionNamingGroupService = sectionNamingGroupService;
    }

    /// <summary>
    /// Builds the instrument library in dependency order: families, family names, sections, section
    /// names and abbreviations, built-in marks, instruments and finally built-in membership marks.
    /// Each table is seeded only when empty, and each import adds only what is missing. A rerun on
    /// a seeded database therefore adds newly shipped entries without duplicating the old ones.
    /// </summary>
    public async Task SeedInstrumentLibraryAsync(ApplicationDbContext context)
    {
        // The family ids come from the Families constants rather than new GUIDs, because
        // Families.xml, the sections below and Instruments.xml all refer to these same ids.
        if (!context.Families.Any())
        {
            context.Families.Add(new Family { Id = Families.WoodwindFamilyId, Name = "Woodwind",   DisplayIndex = 0 });
            context.Families.Add(new Family { Id = Families.BrassFamilyId, Name = "Brass",      DisplayIndex = 1 });
            context.Families.Add(new Family { Id = Families.PercussionFamilyId, Name = "Percussion", DisplayIndex = 2 });
            context.Families.Add(new Family { Id = Families.GuitarFamilyId, Name = "Guitar",     DisplayIndex = 3 });
            context.Families.Add(new Family { Id = Families.HarpFamilyId, Name = "Harp",       DisplayIndex = 4 });
            context.Families.Add(new Family { Id = Families.KeyboardFamilyId, Name = "Keyboard",   DisplayIndex = 5 });
            context.Families.Add(new Family { Id = Families.StringsFamilyId, Name = "Strings",    DisplayIndex = 6 });
            context.Families.Add(new Family { Id = Families.ScoreFamilyId, Name = "Score",      DisplayIndex = 7 });
            context.Families.Add(new Family { Id = Families.SoloistFamilyId, Name = "Soloist",    DisplayIndex = 8 });
            // Saved before the name import, which checks each family with a database query.
            // Entities that were only added to the context and not yet saved would not be found by
            // that query, and every family's names would be skipped.
            await context.SaveChangesAsync();
        }
        // Runs on every call, not only on first seeding, so families that already exist gain names
        // for newly shipped ids or cultures.
        await ImportFamilyNamesFromXmlAsync(context, _supportedCultures);
        // Seeded only on an empty table, so a database holding any section at all gets none of
        // these rows here.
        if (!context.Sections.Any())
        {
            var families = await context.Families.ToArrayAsync();
            // For the eighteen instrument sections, the orchestral index is the display index plus
            // one: Flute has 1 and 0, Bass has 18 and 17. Score breaks the pattern with orchestral
            // index 0 and display index 18, so it leads the orchestral numbering but is listed
            // after Bass. Soloist has 19 for both.
            context.Sections.Add(new Section { Id = Sections.FluteSectionId,      LegacyName = "Flute",      SectionWithinOrchestraIndex = 1,  FamilyId = Families.WoodwindFamilyId,   SectionDisplayIndex = 0 });
            context.Sections.Add(new Section { Id = Sections.OboeSectionId,       LegacyName = "Oboe",       SectionWithinOrchestraIndex = 2,  FamilyId = Families.WoodwindFamilyId,   SectionDisplayIndex = 1 });
            context.Sections.Add(new Section { Id = Sections.ClarinetSectionId,   LegacyName = "Clarinet",   SectionWithinOrchestraIndex = 3,  FamilyId = Families.WoodwindFamilyId,   SectionDisplayIndex = 2 });
            context.Sections.Add(new Section { Id = Sections.SaxophoneSectionId,  LegacyName = "Saxophone",  SectionWithinOrchestraIndex = 4,  FamilyId = Families.WoodwindFamilyId,   SectionDisplayIndex = 3 });
            context.Sections.Add(new Section { Id = Sections.BassoonSectionId,    LegacyName = "Bassoon",    SectionWithinOrchestraIndex = 5,  FamilyId = Families.WoodwindFamilyId,   SectionDisplayIndex = 4 });
            context.Sections.Add(new Section { Id = Sections.HornSectionId,       LegacyName = "Horn",       SectionWithinOrchestraIndex = 6,  FamilyId = Families.BrassFamilyId,      SectionDisplayIndex = 5 });
            context.Sections.Add(new Section { Id = Sections.TrumpetSectionId,    LegacyName = "Trumpet",    SectionWithinOrchestraIndex = 7,  FamilyId = Families.BrassFamilyId,      SectionDisplayIndex = 6 });
            context.Sections.Add(new Section { Id = Sections.TromboneSectionId,   LegacyName = "Trombone",   SectionWithinOrchestraIndex = 8,  FamilyId = Families.BrassFamilyId,      SectionDisplayIndex = 7 });
            context.Sections.Add(new Section { Id = Sections.TubaSectionId,       LegacyName = "Tuba",       SectionWithinOrchestraIndex = 9,  FamilyId = Families.BrassFamilyId,      SectionDisplayIndex = 8 });
            context.Sections.Add(new Section { Id = Sections.TimpaniSectionId,    LegacyName = "Timpani",    SectionWithinOrchestraIndex = 10, FamilyId = Families.PercussionFamilyId, SectionDisplayIndex = 9 });
            context.Sections.Add(new Section { Id = Sections.PercussionSectionId, LegacyName = "Percussion", SectionWithinOrchestraIndex = 11, FamilyId = Families.PercussionFamilyId, SectionDisplayIndex = 10 });
            context.Sections.Add(new Section { Id = Sections.GuitarSectionId,     LegacyName = "Guitar",     SectionWithinOrchestraIndex = 12, FamilyId = Families.GuitarFamilyId,     SectionDisplayIndex = 11 });
            context.Sections.Add(new Section { Id = Sections.HarpSectionId,       LegacyName = "Harp",       SectionWithinOrchestraIndex = 13, FamilyId = Families.HarpFamilyId,       SectionDisplayIndex = 12 });
            context.Sections.Add(new Section { Id = Sections.KeyboardSectionId,   LegacyName = "Keyboard",   SectionWithinOrchestraIndex = 14, FamilyId = Families.KeyboardFamilyId,   SectionDisplayIndex = 13 });
            context.Sections.Add(new Section { Id = Sections.ViolinSectionId,     LegacyName = "Violin",     SectionWithinOrchestraIndex = 15, FamilyId = Families.StringsFamilyId,    SectionDisplayIndex = 14 });
            context.Sections.Add(new Section { Id = Sections.ViolaSectionId,      LegacyName = "Viola",      SectionWithinOrchestraIndex = 16, FamilyId = Families.StringsFamilyId,    SectionDisplayIndex = 15 });
            context.Sections.Add(new Section { Id = Sections.CelloSectionId,      LegacyName = "Cello",      SectionWithinOrchestraIndex = 17, FamilyId = Families.StringsFamilyId,    SectionDisplayIndex = 16 });
            context.Sections.Add(new Section { Id = Sections.BassSectionId,       LegacyName = "Bass",       SectionWithinOrchestraIndex = 18, FamilyId = Families.StringsFamilyId,    SectionDisplayIndex = 17 });
            // Only Score and Soloist set Role; every other section keeps the property's default.
            context.Sections.Add(new Section { Id = Sections.ScoreSectionId,      Role = SectionRole.Score,    LegacyName = "Score",      SectionWithinOrchestraIndex = 0,  FamilyId = Families.ScoreFamilyId,      SectionDisplayIndex = 18 });
            context.Sections.Add(new Section { Id = Sections.SoloistSectionId,    Role = SectionRole.Soloist,  LegacyName = "Soloist",    SectionWithinOrchestraIndex = 19, FamilyId = Families.SoloistFamilyId,    SectionDisplayIndex = 19 });
            // Saved before the XML import, which reads section ids from the database and skips any
            // section it does not find there.
            await context.SaveChangesAsync();
        }
        // Adds names and abbreviations for each section and culture only where that pair has none
        // yet. The next call then flags the shipped rows as built-in.
        await ImportSectionNamesAndAbbreviationsFromXmlAsync(context, _supportedCultures);
        // Must follow the name import, because it flags name and abbreviation rows by id and those
        // rows have to exist already.
        await MarkBuiltInSectionsAsync(context);
        // The instrument step throws ArgumentException when an instrument outside the deferred
        // sections names a family or section that is still missing, so it has to come after both
        // section steps.
        await SeedInstrumentsFromXmlAsync(context, _supportedCultures);      // 2. Instruments (need families and sections)
        // Runs last because it flags SectionInstruments rows, and those exist only after the
        // instruments have been added and saved.
        await MarkBuiltInMembershipsAsync(context);
    }



    /// <summary>
    /// Delegates wholly to the section naming group service and opens no context itself.
    /// </summary>
    public async Task SeedSectionNamingGroupsAsync()
    {
        await _sectionNamingGroupService.InitialiseDefaultsAsync();
    }



    /// <summary>
    /// Makes sure every built-in paper exists, adds the per-section print defaults on an empty
    /// table, then fills their localised display names. Papers come first because every default
    /// points at the A3 portrait paper.
    /// </summary>
    public async Task SeedPapersAndPrintDefaultsAsync(ApplicationDbContext context)
    {
        await EnsureBuiltInPapersAsync(context);

        // The defaults are added only to an empty table, so later runs of this method never
        // restore a row that was edited or removed.
        if (!context.SectionPrintDefaults.Any())
        {
            var sections = await context.Sections.ToArrayAsync();
            // Looked up once and shared by every default below. The query sees the papers stored
            // by EnsureBuiltInPapersAsync, which always calls SaveChanges before returning.
            Guid a3Id = context.Papers.Where(p => p.PaperKind == PaperKind.A3).Select(p => p.Id).FirstOrDefault();
            // Name is the key that ImportSectionPrintDefaultDisplayNamesFromXmlAsync matches
            // against each NameId in the XML, so renaming one of these strings cuts that row off
            // from its localised names.
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Flute", SectionId = Sections.FluteSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Oboe", SectionId = Sections.OboeSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Clarinet", SectionId = Sections.ClarinetSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Saxophone", SectionId = Sections.SaxophoneSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Bassoon", SectionId = Sections.BassoonSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Horn", SectionId = Sections.HornSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Trumpet", SectionId = Sections.TrumpetSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Trombone", SectionId = Sections.TromboneSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Tuba", SectionId = Sections.TubaSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Timpani", SectionId = Sections.TimpaniSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Percussion", SectionId = Sections.PercussionSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Guitar", SectionId = Sections.GuitarSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Harp", SectionId = Sections.HarpSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Keyboard", SectionId = Sections.KeyboardSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            // Score is the only default printed single-sided; every other row prints as a booklet.
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Score", SectionId = Sections.ScoreSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.SingleSided, DefaultPrintPartNumbers = false });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Soloist", SectionId = Sections.SoloistSectionId, PaperId = a3Id, DefaultNumCopies = 1, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = false });
            // Violin 1 and Violin 2 share ViolinSectionId and differ only in name and copy count.
            // The string defaults count down from 8 copies for Violin 1 to 4 for Bass, and only
            // these five rows print part numbers.
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Violin 1", SectionId = Sections.ViolinSectionId, PaperId = a3Id, DefaultNumCopies = 8, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = true });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Violin 2", SectionId = Sections.ViolinSectionId, PaperId = a3Id, DefaultNumCopies = 7, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = true });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Viola", SectionId = Sections.ViolaSectionId, PaperId = a3Id, DefaultNumCopies = 6, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = true });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Cello", SectionId = Sections.CelloSectionId, PaperId = a3Id, DefaultNumCopies = 5, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = true });
            context.SectionPrintDefaults.Add(new SectionPrintDefault { Id = Guid.NewGuid(), Name = "Bass", SectionId = Sections.BassSectionId, PaperId = a3Id, DefaultNumCopies = 4, DefaultPrintType = PrintType.Booklet, DefaultPrintPartNumbers = true });
            // Saved before the display-name import, which loads the defaults from the database by
            // section.
            await context.SaveChangesAsync();
        }

        // Runs even when the defaults already existed, and adds only the cultures a row lacks.
        await ImportSectionPrintDefaultDisplayNamesFromXmlAsync(context, _supportedCultures);
    }



    /// <summary>
    /// Supplies the starting value of every application setting through the settings service,
    /// grouped by key prefix. The supported-languages list is the one key that is explicitly
    /// written again on every run.
    /// </summary>
    public async Task SeedDefaultSettingsAsync()
    {
        
        var supportedLanguagesKey = "LocalisationSettings.SupportedLanguages";
        // The key's presence decides whether the create call or the update call runs; both write
        // the same array.
        if (!await _settingsService.HasSettingAsync(supportedLanguagesKey))
        {
            await _settingsService.CreateSettingAsync(supportedLanguagesKey, _supportedCultures);
        }
        else
        {
            // Always update so new cultures are picked up
            await _settingsService.UpdateSettingAsync(supportedLanguagesKey, _supportedCultures);
        }
                // English is the starting interface language and is also the first entry in
                // _supportedCultures.
                await _settingsService.CreateSettingIfNotInDatabaseAsync("LocalisationSettings.Language","en");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("LocalisationSettings.LengthUnit", LengthUnit.mm);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.FontColor", "#000000");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.Font", "Arial");
        // The literal's type sets the stored value's type: 26.0 and the 20.0 margins are doubles,
        // 1 for the player start number is an int, and enum values keep their enum types.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.FontSize", 26.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.IsBold", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextSettings.IsItalic", false);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.PagesToAddTo", PagesToAddTo.AllPages);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.Location", PageLocation.BottomRight);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.TotalStyle", TotalStyle.NumberOnly);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.LeftMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.TopMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.RightMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DefaultTextPlacementSettings.BottomMarginMillimeters", 20.0);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.FontColor", "#000000");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.Font", "Arial");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.FontSize", 26.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.IsBold", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberTextSettings.IsItalic", false);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.PagesToAddTo", PagesToAddTo.AllPages);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.Location", PageLocation.BottomRight);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.TotalStyle", TotalStyle.NumberOnly);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.LeftMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.TopMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.RightMarginMillimeters", 20.0);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DeskNumberPlacementSettings.BottomMarginMillimeters", 20.0);

        // The explicit bool type argument fixes the stored type of the provider flags; the other
        // boolean literals let the type be inferred.
        await _settingsService.CreateSettingIfNotInDatabaseAsync<bool>("ApisSettings.HasAv", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvApiKey", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvEpicId", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvBaseUrl", "https://av2.artsvision.net");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvDetailSeparators", new [] {".", ","});
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.AvFallBackToMatchSectionByInstrumentName", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync<bool>("ApisSettings.HasDaniels", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.DanielsApiId", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.DanielsApiToken", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.DanielsBaseUrl", "https://api.daniels-orchestral.com");
        await _settingsService.CreateSettingIfNotInDatabaseAsync<bool>("ApisSettings.HasZinfonia", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.ZinfoniaKey", "YOUR_ZINFONIA_KEY");

        // Picks the default search provider and layout from the two provider flags just seeded.
        // The first flag wins when both are true and selects a list layout. The second flag also
        // selects a list layout. With both flags false, the starting provider and card layout set
        // here remain.
        var defaultSearchProvider = LibraryDatabaseType.Zinfonia;
        var searchLayout = SearchLayout.Card;
        // The flag is read back through the service, so a value stored by an earlier run counts,
        // not only the false passed above.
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
        // Provider and layout go through the same create-if-missing call as the other settings, so
        // the choice above applies only when this call creates the key.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.DefaultSearchProvider", defaultSearchProvider);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ApisSettings.SearchLayout", searchLayout);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("PaginationSettings.DefaultDisplayMode", PaginationDisplayMode.Single);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PaginationSettings.DefaultImagePageSize", ImagePageSize.FitToPage);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PaginationSettings.DisplayTwoPagePartsAsTwoUp", true);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("GeneralSettings.RenderPdfAnotations", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("GeneralSettings.ProtectedPdfs", ProtectedPdfDefault.Ask);




        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PasswordToOpen", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.Restrict", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PermitPrint", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PermitHighQualityPrint", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PermitFillForms", true);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PermitModify", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PermitCopy", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PermitAnnotate", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("ExportSettings.PermitAssemble", false);



        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.PrimaryInstrumentationSeparators", new[] { " - ", " — " });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.SecondaryInstrumentationSeparators", new[] { " " });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.TertiaryInstrumentationSeparators", new[] { ".", "," });
        // The two bracket lists are written in matching order: "[" with "]" at index 0, through
        // "<" with ">" at index 3.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.LeftBrackets", new[] { "[", "{", "(", "<" });
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.RightBrackets", new[] { "]", "}", ")", ">" });
        // This is the same built-in ensemble id that
        // ImportSectionPrintDefaultDisplayNamesFromXmlAsync uses to filter sections.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.DefaultEnsembleId", BuiltInEnsembles.SymphonyOrchestraId);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("InstrumentationSettings.DoublingSymbols", new[] { "/", "&", "+", "=" });



        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SinglePrinterMode", true);
        // The default printer is asked for once here and stored as the single-printer name.
        // SeedPrintConfigurationsAsync later reads this stored value for every configuration, so
        // this method has to have run before that step.
        var defaultPrinter = await _printService.GetDefaultPrinter();
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SinglePrinterModePrinterName", defaultPrinter);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SingleFirstPageAccordion", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.SaveToMetadataOnPrint", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.PreferMetadata", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.PrintFilesInReverseOrder", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("PrintSettings.PrintCopiesInReverseOrder", false);

        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.FirstName", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.LastName", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.Email", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("DiagnosticsSettings.Phone", "");


        // Guid? and DateTime? are spelled out because a bare null gives the generic call no type
        // to infer.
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
    /// Adds the built-in presets, fills their localised display names from XML, then gives an
    /// English entry to any preset that still has no names. The copy step must come last so that it
    /// touches only presets the XML did not cover.
    /// </summary>
    public async Task SeedQuickInstrumentationsAsync()
    {
        // The context below is opened only after every preset has gone through the service.
        await AddQuickInstrumentations();
        using var context = _contextFactory.CreateDbContext();
        // Both steps use one context. The import saves before the copy step queries for null
        // DisplayNames, so rows the import filled are not selected again.
        await ImportQuickInstrumentationDisplayNamesFromXmlAsync(context, _supportedCultures);
        await CopyDisplayNameToDisplayNamesAsync(context);
    }


    /// <summary>
    /// Creates one print configuration for each paper and each print-type flag of PaperUse. The
    /// papers must already be stored, since configurations are built only from what the database
    /// holds.
    /// </summary>
    public async Task SeedPrintConfigurationsAsync()
    {
        using var context = _contextFactory.CreateDbContext();
        // Tied to an empty table rather than to each paper, so papers added after the first run
        // get no configurations from this method.
        if (!context.PrintConfigurations.Any())
        {
            
            // Loaded in full so the loop can inspect each paper's properties.
            var papers = await context.Papers.ToArrayAsync();
            foreach (var paperUse in papers)
            {
                // A property counts when its name is in PaperUseModel.PrintTypeNames and its type
                // is bool. Its value is never read, so every listed flag yields a configuration
                // whether it is true or false.
                foreach (var prop in paperUse.GetType().GetProperties().Where(p => PaperUseModel.PrintTypeNames.Contains(p.Name) && p.PropertyType == typeof(bool)))
                {
                    // PrintTypeLookUp turns the property name into the PrintType stored on the
                    // configuration.
                    var printType = PaperUseModel.PrintTypeLookUp[prop.Name];
                    // Both printer names are awaited again for every row. The multi-printer name
                    // is the system default at seeding time, and the single-printer name is the
                    // value stored by SeedDefaultSettingsAsync.
                    context.PrintConfigurations.Add(new PrintConfiguration
                    {
                        Id = Guid.NewGuid(),
                        PrintType = printType,
                        PaperId = paperUse.Id, 
                        MultiPrinterModePrinterName = await _printService.GetDefaultPrinter(),
                        SinglePrinterModePrinterName = await _settingsService.ReadSettingAsync<string>("PrintSettings.SinglePrinterModePrinterName"),
                    });
                }
            }
            // The whole table is written in one save. A failure anywhere before or during this
            // save leaves the table empty, so the whole step runs again on the next call.
            await context.SaveChangesAsync();
        }
    }


    /// <summary>
    /// Seeds the file-name components and file-naming settings, then checks each later-added
    /// component and setting on its own, so older databases gain them without their existing rows
    /// being touched.
    /// </summary>
    public async Task SeedFileNamingAsync()
    {
        // Disposed when the method returns, after every save below.
        using var context = _contextFactory.CreateDbContext();
        // File Name Components

        if (!context.FileNameComponents.Any())
        {

            // Add main properties
            var propertiesToAdd = new Dictionary<string, int> {
                    {"SectionWithinOrchestraNumber", -1},
                    {"PlayerWithinOrchestraNumber", 0},
                    {"PlayerWithinSectionNumber", -1},
                    {"PartInstruments", 27},
                    {"ComposerLastName", 4},
                    {"ComposerFirstName", 7},
                    {"ArrangerLastName", 11},
                    {"ArrangerFirstName", 14},
                    {"OrchestratorLastName", 18},
                    {"OrchestratorFirstName", 21},
                    {"Title", 23},
                    {"Edition", 25},
                    {"ArrLabel", 9},
                    {"OrchLabel", 16}
            };

            // Each property becomes a token in angle brackets, so Title becomes <Title>. An index
            // of -1 means the component is not in use, so SectionWithinOrchestraNumber and
            // PlayerWithinSectionNumber start disabled.
            foreach (var property in propertiesToAdd)
            {
                var newComponent = new FileNameComponent
                {
                    Id = Guid.NewGuid(),
                    DisplayText = property.Key,
                    Token = $"<{property.Key}>",
                    DisplayIndex = property.Value,
                    IsPunctuation = false,
                    InUse = property.Value == -1 ? false : true,
                };
                context.FileNameComponents.Add(newComponent);

            }

            // The property list is saved before the punctuation is added.
            await context.SaveChangesAsync();


            // Add punctuation
            var punctuationToAdd = new List<(string, int)>
                {
                    ("_", 22),
                    (" ", 10),
                    (" ", 6),
                    (" ", 17),
                    (",", 12),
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

            // Properties and punctuation share one DisplayIndex sequence. In that order:
            // PlayerWithinOrchestraNumber at 0, "_" at 3, ComposerLastName at 4, "," at 5, a space
            // at 6, ComposerFirstName at 7, and so on up to PartInstruments at 27.
            foreach (var punctuation in punctuationToAdd)
            {
                // A space is displayed as the word Space while its token stays a real space. Every
                // punctuation entry starts in use.
                var newComponent = new FileNameComponent
                {
                    Id = Guid.NewGuid(),
                    DisplayText = punctuation.Item1 == " " ? "Space" : punctuation.Item1,
                    Token = punctuation.Item1,
                    DisplayIndex = punctuation.Item2,
                    IsPunctuation = true,
                    InUse = true,
                };
                context.FileNameComponents.Add(newComponent);

            }

            await context.SaveChangesAsync();

        }



        // Components added after the first seeding are each checked by DisplayText, so both new
        // and older databases gain them exactly once. All three start at index -1 and out of use.
        string workNumber = "WorkNumber";
        if (!context.FileNameComponents.Any(fc => fc.DisplayText == workNumber))
        {
        context.FileNameComponents.Add(new FileNameComponent
            {
                Id = Guid.NewGuid(),
                DisplayText = workNumber,
                Token = $"<{workNumber}>",
                DisplayIndex = -1, // disabled by default
                IsPunctuation = false,
                InUse = false,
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
                DisplayIndex = -1, // disabled by default
                IsPunctuation = false,
                InUse = false,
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
                DisplayIndex = -1, // disabled by default
                IsPunctuation = false,
                InUse = false,
        });
            await context.SaveChangesAsync();
        }



        // part abbreviations

        await _fileNameComponentService.AddFileNameComponentIfNotExistsAsync("PartAbbreviations");

        // player number of section grop

        await _fileNameComponentService.AddFileNameComponentIfNotExistsAsync("PlayerWithinSectionGroupNumber");


        // FileNameComponents for "Orch." and "Arr."

        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.OrchText", new FileNameComponentModel { Id = Ids.OrchTextId, DisplayText = "Orch.", Token = "<OrchLabel>" });
        // The Orch. and Arr. label texts are stored as settings with fixed ids from Ids. Their
        // tokens match the OrchLabel and ArrLabel components seeded above.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.ArrText", new FileNameComponentModel { Id = Ids.ArrTextId, DisplayText = "Arr.", Token = "<ArrLabel>" });



        // File settings

        await _settingsService.MigrateOrCreateSettingAsync(
            oldName: "FileSettings.SectionNumberPadZeros",
            newName: "FileSettings.SectionNumberStyle",
            valueMapper: new Dictionary<bool, FileNameNumberStyle>
            {
                { false, FileNameNumberStyle.Number },
                { true, FileNameNumberStyle.NumberWithZeroPadding }
            },
            newDefaultValue: FileNameNumberStyle.NumberWithZeroPadding
        );

        // Each migration maps the old boolean padding setting to the new style setting, false to
        // Number and true to NumberWithZeroPadding, and uses newDefaultValue when there is nothing
        // to map. Section and player-within-orchestra numbers default to padding;
        // player-within-section numbers default to Number.
        await _settingsService.MigrateOrCreateSettingAsync(
            oldName: "FileSettings.PlayerWithinOrchestraNumberPadZeros",
            newName: "FileSettings.PlayerWithinOrchestraNumberStyle",
            valueMapper: new Dictionary<bool, FileNameNumberStyle>
            {
                { false, FileNameNumberStyle.Number },
                { true, FileNameNumberStyle.NumberWithZeroPadding }
            },
            newDefaultValue: FileNameNumberStyle.NumberWithZeroPadding
        );

        await _settingsService.MigrateOrCreateSettingAsync(
            oldName: "FileSettings.PlayerWithinSectionNumberPadZeros",
            newName: "FileSettings.PlayerWithinSectionNumberStyle",
            valueMapper: new Dictionary<bool, FileNameNumberStyle>
            {
                { false, FileNameNumberStyle.Number },
                { true, FileNameNumberStyle.NumberWithZeroPadding }
            },
            newDefaultValue: FileNameNumberStyle.Number
        );
        

        // DoublingText keeps a space on each side, and the instrument-and-number separator is a
        // single space.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.DoublingText", " Doubling ");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.InstrumentAndNumberSeparator", " ");
        // Player-within-orchestra numbering starts at 1, and the value is stored as an int.
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.PlayerWithinOrchestraNumberStartNumber", 1);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.UseRomanPartNumbers", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.OverdubAbbreviation", "OD");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.SubNumberStyle", SubNumberStyle.Numeral);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.SubNumberSeparator", "");
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.SubNumberOverdubs", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.SubNumberInPartName", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.CombinedPartNameStyle", CombinedPartNameStyle.CombinedPartPlural);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.CombinedPartsSkipNumbers", false);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.NameSubNumberStyle", SubNumberStyle.Numeral);
        await _settingsService.CreateSettingIfNotInDatabaseAsync("FileSettings.NameSubNumberSeparator", "");

    }


    /// <summary>
    /// Delegates wholly to the editor service and opens no context itself.
    /// </summary>
    public async Task SeedCanvasDefaultsAsync()
    {
        await _editorService.CreateDefaultCanvasObjectsIfRequiredAsync();
    }







    /// <summary>
    /// Resource names are the EmbeddedResources namespace path plus the file name, so Sections.xml
    /// is read as rallezo.Services.EmbeddedResources.Sections.xml. A missing resource gives null,
    /// which every XML import treats as nothing to do. The caller owns the stream and disposes it.
    /// </summary>
    public Stream? GetResourceTextFile(string filename)
    {
        var assembly = this.GetType().Assembly;
        return assembly.GetManifestResourceStream("rallezo.Services.EmbeddedResources." + filename);
    }




    /// <summary>
    /// Reads each element's id attribute as a GUID. Elements whose id is missing or not a GUID are
    /// left out instead of throwing, unlike the Guid.Parse calls elsewhere.
    /// </summary>
    internal static Guid[] ExtractGuids(IEnumerable<XElement> elements) =>
        elements.Select(e =>
        {
            Guid.TryParse(e.Attribute("id")?.Value, out var id);
            return id;
        }).Where(id => id != Guid.Empty).ToArray();


    /// <summary>
    /// Flags as built-in, by id, the sections, section names and section abbreviations listed in
    /// Sections.xml.
    /// </summary>
    public async Task MarkBuiltInSectionsAsync(ApplicationDbContext dbContext)
    {
        using var stream = GetResourceTextFile("Sections.xml");
        if (stream is null) return;

        var doc = XDocument.Load(stream);
        // Section ids use Guid.Parse, so a Section element without a valid SectionId throws. Name
        // and abbreviation ids go through ExtractGuids and tolerate bad values.
        var sectionIds = doc.Root!.Elements("Section")
            .Select(s => Guid.Parse(s.Element("SectionId")!.Value)).ToArray();
        var nameIds = ExtractGuids(doc.Root.Elements("Section")
            .SelectMany(s => s.Element("Names")?.Elements("Name") ?? Enumerable.Empty<XElement>()));
        var abbreviationIds = ExtractGuids(doc.Root.Elements("Section")
            .SelectMany(s => s.Element("Abbreviations")?.Elements("Abbreviation") ?? Enumerable.Empty<XElement>()));

        // Each update runs in the database as one statement over the rows still unflagged, without
        // loading them or going through SaveChanges. Rows that are already flagged are excluded,
        // so a rerun changes nothing.
        await dbContext.Sections
            .Where(x => sectionIds.Contains(x.Id) && !x.IsBuiltIn)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsBuiltIn, true));

        await dbContext.SectionNames
            .Where(x => nameIds.Contains(x.Id) && !x.IsBuiltIn)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsBuiltIn, true));

        await dbContext.SectionAbbreviations
            .Where(x => abbreviationIds.Contains(x.Id) && !x.IsBuiltIn)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsBuiltIn, true));
    }

    /// <summary>
    /// Flags as built-in exactly those section memberships whose instrument-and-section pair is
    /// listed under SectionInstruments in Instruments.xml.
    /// </summary>
    public async Task MarkBuiltInMembershipsAsync(ApplicationDbContext dbContext)
    {
        using var stream = GetResourceTextFile("Instruments.xml");
        if (stream is null) return;

        var doc = XDocument.Load(stream);
        // The pairs go into a HashSet of tuples, so each loaded membership is checked in constant
        // time and a pair repeated in the XML counts once.
        var shipped = doc.Root!.Elements("Instrument")
            .SelectMany(i => i.Element("SectionInstruments")?.Elements("Item") ?? Enumerable.Empty<XElement>())
            .Select(i => (InstrumentId: Guid.Parse(i.Element("InstrumentId")!.Value),
                          SectionId: Guid.Parse(i.Element("SectionId")!.Value)))
            .ToHashSet();

        // Narrows the query to instruments that appear in the XML. Memberships of those
        // instruments with other sections are loaded but left unflagged: if the XML lists
        // instrument A only in section X, a row linking A to section Y stays as it is.
        var instrumentIds = shipped.Select(x => x.InstrumentId).Distinct().ToArray();
        var memberships = await dbContext.SectionInstruments
            .Where(m => instrumentIds.Contains(m.InstrumentId))
            .ToListAsync();

        var changed = false;
        foreach (var m in memberships)
        {
            if (shipped.Contains((m.InstrumentId, m.SectionId)))
            {
                m.IsBuiltIn = true;
                changed = true;
            }
        }

        // Saving only when a pair matched skips the database round trip when nothing applies.
        if (changed)
            await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Convenience overload that uses the service's own culture list.
    /// </summary>
    public async Task SeedInstrumentsFromXmlAsync(ApplicationDbContext dbContext)
        => await SeedInstrumentsFromXmlAsync(dbContext, _supportedCultures);

    /// <summary>
    /// Adds shipped instruments, each with one section membership, then adds any names and
    /// abbreviations whose ids are new, for new and existing instruments alike. Everything is saved
    /// once at the end.
    /// </summary>
    public async Task SeedInstrumentsFromXmlAsync(
        ApplicationDbContext dbContext,
        IEnumerable<string> supportedCultures)
    {
        using Stream? xmlStream = GetResourceTextFile("Instruments.xml");
        if (xmlStream == null) return;
        var xmlDoc = XDocument.Load(xmlStream);
        var xmlInstruments = xmlDoc.Root?.Elements("Instrument");
        // An instrument file with no Instrument elements ends the step quietly, just as a missing
        // resource does.
        if (xmlInstruments == null || !xmlInstruments.Any()) return;

        // Existing ids are loaded once into hash sets and grown as rows are added. Duplicates
        // within the XML are therefore added only once, and the loop never queries the database.
        var existingFamilyIds     = (await dbContext.Families.Select(f => f.Id).ToListAsync()).ToHashSet();
        var existingSectionIds    = (await dbContext.Sections.Select(s => s.Id).ToListAsync()).ToHashSet();
        var existingInstrumentIds = (await dbContext.Instruments.Select(i => i.Id).ToListAsync()).ToHashSet();
        var existingNameIds       = (await dbContext.InstrumentNames.Select(n => n.Id).ToListAsync()).ToHashSet();
        var existingAbbrevIds     = (await dbContext.InstrumentAbbreviations.Select(a => a.Id).ToListAsync()).ToHashSet();

        foreach (var xmlInstrument in xmlInstruments)
        {
            var instrumentId = Guid.Parse(xmlInstrument.Element("InstrumentId")!.Value);
            var familyId     = Guid.Parse(xmlInstrument.Element("FamilyId")!.Value);
            var sectionId    = Guid.Parse(xmlInstrument.Element("SectionId")!.Value);
            // A missing UIC element is read as 0; a UIC that is present but not an integer throws.
            var uic          = int.Parse(xmlInstrument.Element("UIC")?.Value ?? "0");
            var instrumentExists = existingInstrumentIds.Contains(instrumentId);

            // Instruments of sections seeded later wait until their section and family exist
            if (!instrumentExists
                && (ChineseOrchestra.IsDeferredSection(sectionId) || sectionId == ExtraSection.OrchestraSectionId)
                && (!existingSectionIds.Contains(sectionId) || !existingFamilyIds.Contains(familyId)))
                continue;

            // Only new instruments get a membership row. For an instrument already in the
            // database, the XML SectionId is not used.
            if (!instrumentExists)
            {
                // Outside the deferred sections, a missing family or section is a hard error. The
                // exception ends the method before SaveChanges, so nothing from this run is saved.
                if (!existingFamilyIds.Contains(familyId))
                    throw new ArgumentException($"Family id not in db {familyId}");
                if (!existingSectionIds.Contains(sectionId))
                    throw new ArgumentException($"Section id not in db {sectionId}");

                // Only the id, family and UIC come from the XML element; the instrument's text
                // lives entirely in the name and abbreviation rows added below.
                var instrument = new Instrument { Id = instrumentId, FamilyId = familyId, UIC = uic };
                dbContext.Instruments.Add(instrument);
                dbContext.SectionInstruments.Add(new SectionInstrument
                {
                    SectionId    = sectionId,
                    InstrumentId = instrumentId,
                    IsBuiltIn    = true
                });
                // Recorded so that a second Instrument element with the same id is treated as
                // existing and not added again.
                existingInstrumentIds.Add(instrumentId);
            }

            // A name without a culture attribute counts as English. The culture is lower-cased and
            // must then be one of the supported cultures, so culture FR becomes fr and is kept,
            // while de is dropped. The bool? casts read plural and isDefault as XML booleans, and
            // a missing attribute gives false.
            var xmlNames = xmlInstrument.Element("Names")?.Elements("Name")
                .Select(n =>
                {
                    var cultureKey = (n.Attribute("culture")?.Value ?? "en").ToLowerInvariant();
                    return (
                        Id:        Guid.Parse(n.Attribute("id")!.Value),
                        Name:      n.Value,
                        Plural:    (bool?)n.Attribute("plural") ?? false,
                        IsDefault: (bool?)n.Attribute("isDefault") ?? false,
                        Culture:   cultureKey
                    );
                })
                .Where(x => supportedCultures.Contains(x.Culture))
                .ToArray() ?? Array.Empty<(Guid Id, string Name, bool Plural, bool IsDefault, string Culture)>();

            var xmlAbbreviations = xmlInstrument.Element("Abbreviations")?.Elements("Abbreviation")
                .Select(a =>
                {
                    // Abbreviation cultures are also trimmed before lower-casing, so a culture
                    // written as " FR " still matches fr.
                    var cultureKey = (a.Attribute("culture")?.Value ?? "en").Trim().ToLowerInvariant();
                    return (
                        Id:        Guid.Parse(a.Attribute("id")!.Value),
                        Name:      a.Value,
                        IsDefault: (bool?)a.Attribute("isDefault") ?? false,
                        Culture:   cultureKey
                    );
                })
                .Where(x => supportedCultures.Contains(x.Culture))
                .ToArray() ?? Array.Empty<(Guid Id, string Name, bool IsDefault, string Culture)>();

            // New rows are chosen by name id alone, so a shipped name whose text changed but whose
            // id did not is left as stored.
            var namesToAdd = xmlNames
                .Where(x => !existingNameIds.Contains(x.Id))
                .Select(x => new InstrumentName
                {
                    Id           = x.Id,
                    InstrumentId = instrumentId,
                    Name         = x.Name,
                    Culture      = x.Culture,
                    IsDefault    = x.IsDefault,
                    IsPlural     = x.Plural,
                })
                .ToArray();

            if (namesToAdd.Any())
                dbContext.InstrumentNames.AddRange(namesToAdd);

            var abbreviationsToAdd = xmlAbbreviations
                .Where(x => !existingAbbrevIds.Contains(x.Id))
                .Select(x => new InstrumentAbbreviation
                {
                    Id           = x.Id,
                    InstrumentId = instrumentId,
                    Name         = x.Name,
                    Culture      = x.Culture,
                    IsDefault    = x.IsDefault,
                })
                .ToArray();

            if (abbreviationsToAdd.Any())
                dbContext.InstrumentAbbreviations.AddRange(abbreviationsToAdd);

            // Adding the new ids stops a name id that is repeated under another Instrument element
            // from being added twice in this run.
            existingNameIds.UnionWith(namesToAdd.Select(n => n.Id));
            existingAbbrevIds.UnionWith(abbreviationsToAdd.Select(a => a.Id));
        }

        // This single save commits instruments, memberships, names and abbreviations together.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Adds section names and abbreviations from Sections.xml for each section that exists,
    /// treating each supported culture as a unit. Names in a culture are imported only if the
    /// section has no names in that culture yet, and abbreviations likewise.
    /// </summary>
    public async Task ImportSectionNamesAndAbbreviationsFromXmlAsync(
            ApplicationDbContext dbContext,
            IEnumerable<string> supportedCultures)
    {
        using Stream? xmlStream = GetResourceTextFile("Sections.xml");
        if (xmlStream is null) return;

        var xmlDoc  = XDocument.Load(xmlStream);
        var xmlSections = xmlDoc.Root!.Elements("Section");

        // Existing rows are reduced to distinct section-and-culture pairs, so the check is whether
        // a culture is present at all, not whether each shipped entry is.
        var existingNameKeys   = (await dbContext.SectionNames
                                     .Select(n => new { n.SectionId, n.Culture })
                                     .Distinct()
                                     .ToListAsync())
                                 .Select(n => (n.SectionId, n.Culture)).ToHashSet();

        var existingAbbrevKeys = (await dbContext.SectionAbbreviations
                                     .Select(a => new { a.SectionId, a.Culture })
                                     .Distinct()
                                     .ToListAsync())
                                 .Select(a => (a.SectionId, a.Culture)).ToHashSet();

        var existingSectionIds = (await dbContext.Sections.Select(s => s.Id).ToListAsync()).ToHashSet();

        foreach (var xs in xmlSections)
        {
            var sectionId = Guid.Parse(xs.Element("SectionId")!.Value);
            // Sections listed in the XML but not in the database are skipped; a later run imports
            // them once the section exists.
            if (!existingSectionIds.Contains(sectionId)) continue;

            // Loops over the supported cultures rather than the XML's cultures, so XML entries in
            // any other culture are never read.
            foreach (var culture in supportedCultures)
            {
                var skipNames = existingNameKeys.Contains((sectionId, culture));
                var skipAbbrevs = existingAbbrevKeys.Contains((sectionId, culture));
                // For example, a section with French names but no French abbreviations skips the
                // names and still adds the French abbreviations.
                if (skipNames && skipAbbrevs) continue;

                if (!skipNames)
                {
                    // The culture attribute is compared exactly, with no trimming or lower-casing.
                    var names = xs.Element("Names")?.Elements("Name")
                                  .Where(e => e.Attribute("culture")?.Value == culture) ?? Enumerable.Empty<XElement>();
                    foreach (var xmlName in names)
                    {
                        // Only the exact text true sets these flags; anything else, including 1 or
                        // True, reads as false.
                        var plural    = xmlName.Attribute("plural")?.Value == "true";
                        var isDefault = xmlName.Attribute("isDefault")?.Value == "true";
                        // A missing or malformed id gets a fresh GUID, so that row can never be
                        // matched by MarkBuiltInSectionsAsync, which flags rows by their XML id.
                        var hasId     = Guid.TryParse(xmlName.Attribute("id")?.Value, out var xmlNameId);
                        var nameText  = xmlName.Value.Trim();

                        dbContext.SectionNames.Add(new SectionName
                        {
                            Id        = hasId ? xmlNameId : Guid.NewGuid(),
                            Name      = nameText,
                            SectionId = sectionId,
                            Culture   = culture,
                            IsPlural  = plural,
                            IsDefault = isDefault
                        });
                    }
                }

                if (!skipAbbrevs)
                {
                    var abbreviations = xs.Element("Abbreviations")?.Elements("Abbreviation")
                                          .Where(e => e.Attribute("culture")?.Value == culture) ?? Enumerable.Empty<XElement>();
                    foreach (var xmlAbbrev in abbreviations)
                    {
                        var abbrevText = xmlAbbrev.Value.Trim();
                        var isDefault  = xmlAbbrev.Attribute("isDefault")?.Value == "true";
                        var hasId      = Guid.TryParse(xmlAbbrev.Attribute("id")?.Value, out var xmlAbbrevId);

                        dbContext.SectionAbbreviations.Add(new SectionAbbreviation
                        {
                            Id        = hasId ? xmlAbbrevId : Guid.NewGuid(),
                            Name      = abbrevText,
                            SectionId = sectionId,
                            Culture   = culture,
                            IsDefault = isDefault
                        });
                    }
                }
            }
        }

        // One save commits every section name and abbreviation added above.
        await dbContext.SaveChangesAsync();
    }
    /// <summary>
    /// Adds family names from Families.xml for families already in the database, skipping names
    /// whose ids are stored. Unlike the section import, a family that already has names in a
    /// culture still gains newly shipped ids in that culture.
    /// </summary>
    public async Task ImportFamilyNamesFromXmlAsync(
        ApplicationDbContext dbContext,
        IEnumerable<string> supportedCultures)
    {
        using Stream? xmlStream = GetResourceTextFile("Families.xml");
        if (xmlStream == null) return;
        var xmlDoc   = XDocument.Load(xmlStream);
        var xmlFamilies = xmlDoc.Root?.Elements("Family");
        if (xmlFamilies == null || !xmlFamilies.Any()) return;

        foreach (var xmlFamily in xmlFamilies)
        {
            var familyId = Guid.Parse(xmlFamily.Element("FamilyId")!.Value);

            // Checked with a database query for each family, which is why the families must be
            // saved before this method runs.
            bool familyExists = await dbContext.Families.AnyAsync(i => i.Id == familyId);
            if (!familyExists) continue;

            var namesElement = xmlFamily.Element("Names");
            var xmlNames = namesElement?.Elements("Name")
                .Select(n =>
                {
                    // A missing culture counts as English and is lower-cased before the
                    // supported-culture filter. Here plural and isDefault are true only for the
                    // exact text true.
                    var cultureKey = (n.Attribute("culture")?.Value ?? "en").ToLowerInvariant();
                    return (
                        Id:        Guid.Parse(n.Attribute("id")!.Value),
                        Name:      n.Value,
                        Plural:    n.Attribute("plural")?.Value == "true",
                        IsDefault: n.Attribute("isDefault")?.Value == "true",
                        Culture:   cultureKey
                    );
                })
                .Where(x => supportedCultures.Contains(x.Culture))
                .ToArray() ?? Array.Empty<(Guid Id, string Name, bool Plural, bool IsDefault, string Culture)>();

            // Reloaded for every family and holding the name ids of all families, so the filter
            // below works across families. Names added earlier in this loop are not saved yet and
            // are not in this list.
            var existingNameIds = await dbContext.FamilyNames
                .Select(n => n.Id)
                .ToArrayAsync();

            var namesToAdd = xmlNames
                .Where(x => !existingNameIds.Contains(x.Id))
                .Select(x => new FamilyName
                {
                    Id         = x.Id,
                    FamilyId = familyId,
                    Name       = x.Name,
                    Culture    = x.Culture,
                    IsDefault  = x.IsDefault,
                    IsPlural   = x.Plural,
                })
                .ToArray();

            if (namesToAdd.Any())
                dbContext.FamilyNames.AddRange(namesToAdd);
        }

        // One save commits the names added for every family.
        await dbContext.SaveChangesAsync();
    }
    
    // Reads the qi.Id tag and the <Names> element and adds culture to word dictionary

    public async Task ImportQuickInstrumentationDisplayNamesFromXmlAsync(
        ApplicationDbContext dbContext,
        IEnumerable<string> supportedCultures)
    {
        using Stream? xmlStream = GetResourceTextFile("QuickInstrumentations.xml");
        // Each XML entry is matched by its Id text against the database ids formatted with
        // Guid.ToString. The XML id must therefore be in the lower-case hyphenated form that
        // ToString produces.
        if (xmlStream == null)
            return;

        XDocument xmlDoc = XDocument.Load(xmlStream);
        var dbInstrumentations = await dbContext.QuickInstrumentations.ToArrayAsync();
        // Keyed by the string form so XML ids need no parsing. Entries whose id is missing or not
        // in the database are skipped.
        var idLookup = dbInstrumentations.ToDictionary(i => i.Id.ToString());

        foreach (var xmlInstr in xmlDoc.Root!.Elements("QuickInstrumentation"))
        {
            var idStr = xmlInstr.Element("Id")?.Value;
            if (string.IsNullOrEmpty(idStr) || !idLookup.ContainsKey(idStr))
                continue;

            var entity = idLookup[idStr];
            var namesElement = xmlInstr.Element("Names");
            if (namesElement == null)
                continue;

            // The working copy compares cultures case-insensitively, so a stored EN key blocks
            // adding en. Starting from the stored dictionary keeps every existing entry.
            var updatedNames = new Dictionary<string, string>(entity.DisplayNames ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            bool changed = false;
            foreach (var nameElem in namesElement.Elements("Name"))
            {
                var culture = nameElem.Attribute("culture")?.Value;
                if (string.IsNullOrWhiteSpace(culture) || !supportedCultures.Contains(culture))
                    continue;
                // TryAdd never replaces, so a display name already stored for a culture wins over
                // the XML, whatever its text.
                if (updatedNames.TryAdd(culture, nameElem.Value))
                    changed = true;
            }
            
            // A new dictionary is assigned and the property is flagged modified explicitly, so
            // SaveChanges writes the column however the change tracker compares dictionary values.
            if (changed)
            {
                entity.DisplayNames = updatedNames;
                // Mark the entities as modified
                dbContext.Entry(entity).Property(e => e.DisplayNames).IsModified = true;
            }
        }
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Uses the same merge as the quick-instrumentation import, but each XML Section is matched by
    /// its NameId text against the Name of a print default. For example, a NameId of Violin 1 would
    /// find the row seeded with the name Violin 1.
    /// </summary>
    public async Task ImportSectionPrintDefaultDisplayNamesFromXmlAsync(
    ApplicationDbContext dbContext,
    IEnumerable<string> supportedCultures)
    {
        using Stream? xmlStream = GetResourceTextFile("SectionPrintDefaultNames.xml");
        if (xmlStream == null)
            return;

        XDocument xmlDoc = XDocument.Load(xmlStream);

        // Only print defaults whose section belongs to the symphony orchestra ensemble are
        // considered.
        var orchestraSectionIds = await dbContext.Sections
            .Where(s => s.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId)
            .Select(s => s.Id)
            .ToListAsync();

        var dbSectionPrintDefaults = await dbContext.SectionPrintDefaults
            .Where(p => orchestraSectionIds.Contains(p.SectionId))
            .ToArrayAsync();

        // Grouped by name first because ToDictionary throws on duplicate keys. When two defaults
        // share a name, only the first one loaded receives display names.
        var idLookup = dbSectionPrintDefaults
            .GroupBy(i => i.Name)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var xmlSection in xmlDoc.Root!.Elements("Section"))
        {
            var idStr = xmlSection.Element("NameId")?.Value;
            if (string.IsNullOrEmpty(idStr) || !idLookup.ContainsKey(idStr))
                continue;

            var entity = idLookup[idStr];
            var namesElement = xmlSection.Element("Names");
            if (namesElement == null)
                continue;

            var updatedNames = new Dictionary<string, string>(
                entity.DisplayNames ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);

            bool changed = false;
            foreach (var nameElem in namesElement.Elements("Name"))
            {
                var culture = nameElem.Attribute("culture")?.Value;
                if (string.IsNullOrWhiteSpace(culture) || !supportedCultures.Contains(culture))
                    continue;
                // Cultures that are already stored are kept, as in the quick-instrumentation
                // import.
                if (updatedNames.TryAdd(culture, nameElem.Value))
                    changed = true;
            }
            
            if (changed)
            {
                entity.DisplayNames = updatedNames;
                dbContext.Entry(entity).Property(e => e.DisplayNames).IsModified = true;
            }
        }
        await dbContext.SaveChangesAsync();
    }
    // Copies DisplayName to DisplayNames if DisplayNames is null
    public async Task CopyDisplayNameToDisplayNamesAsync(ApplicationDbContext dbContext)
    {
        // Selects only rows with no DisplayNames at all and a non-empty DisplayName, so rows that
        // the XML import gave any culture are left untouched.
        var instrumentationsWithNullDisplayNames = await dbContext.QuickInstrumentations
            .Where(qi => qi.DisplayNames == null && !string.IsNullOrEmpty(qi.DisplayName))
            .ToArrayAsync();

        foreach (var quickInstrumentation in instrumentationsWithNullDisplayNames)
        {
            // The single DisplayName becomes the English entry: a DisplayName of Strings gives
            // DisplayNames with en mapped to Strings.
            quickInstrumentation.DisplayNames = new Dictionary<string, string>
                    {
                        { "en", quickInstrumentation.DisplayName }
                    };
        }
        // Saves even when no row matched.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Passes each preset from OrchestraQuickInstrumentations.All to the service one at a time,
    /// awaiting each before the next.
    /// </summary>
    private async Task AddQuickInstrumentations()
    {
        foreach (var preset in OrchestraQuickInstrumentations.All)
        {
            await _quickInstrumentationService.AddBuiltInIfRequiredAsync(preset);
        }
    }




    /// <summary>
    /// Reconciles the stored papers with BuiltInPapers.All. A stored paper that matches a
    /// definition by id or by BuiltInKey is marked built-in; a definition with no match is added as
    /// a new paper with PaperType Plain.
    /// </summary>
    private static async Task EnsureBuiltInPapersAsync(
        ApplicationDbContext context,
        CancellationToken cancellationToken = default)
    {
        var papers = await context.Papers.ToListAsync(cancellationToken);

        foreach (var definition in BuiltInPapers.All)
        {
            // BuiltInKey is compared ordinally, so case must match exactly. The id test lets a
            // paper whose key no longer matches still be recognised.
            var existingPaper = papers.FirstOrDefault(
                paper => paper.Id == definition.Id ||
                         string.Equals(paper.BuiltInKey, definition.BuiltInKey, StringComparison.Ordinal));

            // A match only has its key and IsCustom reset. Its name, size and print flags stay as
            // stored, so later changes to a definition do not reach existing papers.
            if (existingPaper is not null)
            {
                existingPaper.BuiltInKey = definition.BuiltInKey;
                existingPaper.IsCustom = false;
                continue;
            }

            var newPaper = new PaperUse
            {
                Id = definition.Id,
                BuiltInKey = definition.BuiltInKey,
                Name = definition.Name,
                PaperKind = definition.PaperKind,
                WidthMm = definition.WidthMm,
                HeightMm = definition.HeightMm,
                PaperType = PaperType.Plain,
                IsCustom = false,

                Single = definition.Single,
                DoubleLong = definition.DoubleLong,
                DoubleShort = definition.DoubleShort,
                TwoUp = definition.TwoUp,
                Booklet = definition.Booklet
            };

            context.Papers.Add(newPaper);
            // Added to the local list too, so a later definition with the same id or key matches
            // this new paper instead of adding a second one.
            papers.Add(newPaper);
        }

        // Always saves, so SeedPapersAndPrintDefaultsAsync can query the papers as soon as this
        // method returns.
        await context.SaveChangesAsync(cancellationToken);
    }
}
