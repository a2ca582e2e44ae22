/*
 * Gathers the areas the export options ask for into a current-format package: the stored settings,
 * file naming profiles and groups, quick instrumentations and parsing schemes, the instrument
 * library, papers, print defaults and configurations, and page templates. Each area is written in
 * the shape its import handler reads. Credentials and printer driver data are left out unless the
 * options include them, and the manifest records what was included.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Editor.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Integrations;
using rallezo.Services.Settings;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

/// <summary>
/// Draws on two sources: database entities, read through a short-lived context from the factory,
/// and key-value settings, read through the settings service. BuildAsync is the only public entry
/// point. It returns a manifest paired with the contents, and the manifest's Contents list names
/// exactly the areas whose properties are non-null.
/// </summary>
public sealed class SettingsPackageBuilder : ISettingsPackageBuilder
{
    /// <summary>
    /// The format version written; SettingsPackageMigrator brings older packages up to it.
    /// </summary>
    public const int CurrentFormatVersion = 2;

    /// <summary>
    /// Each BuildAsync call opens one context from this factory and passes it to every
    /// database-backed area builder. The context is disposed when that call returns, so no context
    /// outlives a single build.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    /// <summary>
    /// Used only through ReadAsync at the bottom of the class. Every area that reads stored
    /// settings, rather than entities, goes through it.
    /// </summary>
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Both dependencies are stored as given. Neither is used until BuildAsync runs.
    /// </summary>
    public SettingsPackageBuilder(IDbContextFactory<ApplicationDbContext> contextFactory, ISettingsService settingsService)
    {
        _contextFactory = contextFactory;
        _settingsService = settingsService;
    }

    /// <summary>
    /// The area builders run one after another, in the order the initializer lists them. Each is
    /// awaited before the next starts, and all of them share one context. They must not be made
    /// concurrent: an EF Core DbContext does not support parallel operations. A second call builds
    /// an independent package with its own context, list and PackageId.
    /// </summary>
    public async Task<(SettingsPackageManifest Manifest, SettingsPackageContents Contents)> BuildAsync(
        SettingsExportOptions options,
        CancellationToken cancellationToken = default)
    {
        // A null options object throws here, before any context is created or any setting is read.
        ArgumentNullException.ThrowIfNull(options);

        // Every query below ends in ToListAsync, so all rows are materialized before this context
        // is disposed at the end of the method. The integrations and pagination builders do not
        // take the context; they read only the settings store.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Filled by the Included local function in the order the areas are built: FileNaming,
        // Instrumentation, Integrations, Pagination, InstrumentsAndSections, Printing,
        // PageTemplates. The manifest holds this same list instance. If every Include flag is
        // false, the list stays empty and every contents property is null.
        var included = new List<SettingsPackageContentType>();

        // The false branch of each conditional never calls its builder, so an unselected area
        // costs no query or settings read. For example, with only IncludeFileNaming and
        // IncludePrinting set, FileNaming and Printing are filled, the other five properties are
        // null, and the list reads [FileNaming, Printing].
        var contents = new SettingsPackageContents
        {
            FileNaming = options.IncludeFileNaming
                ? Included(SettingsPackageContentType.FileNaming, await BuildFileNamingAsync(context, cancellationToken))
                : null,
            Instrumentation = options.IncludeInstrumentation
                ? Included(SettingsPackageContentType.Instrumentation, await BuildInstrumentationAsync(context, cancellationToken))
                : null,
            Integrations = options.IncludeIntegrations
                ? Included(SettingsPackageContentType.Integrations, await BuildIntegrationsAsync(options.IncludeCredentials))
                : null,
            Pagination = options.IncludePagination
                ? Included(SettingsPackageContentType.Pagination, await BuildPaginationAsync())
                : null,
            InstrumentLibrary = options.IncludeInstrumentsAndSections
                ? Included(SettingsPackageContentType.InstrumentsAndSections, await BuildInstrumentLibraryAsync(context, cancellationToken))
                : null,
            Printing = options.IncludePrinting
                ? Included(SettingsPackageContentType.Printing, await BuildPrintingAsync(context, options.IncludePrinterDriverSettings, cancellationToken))
                : null,
            PageTemplates = options.IncludePageTemplates
                ? Included(SettingsPackageContentType.PageTemplates, await BuildPageTemplatesAsync(context, cancellationToken))
                : null
        };

        // This is built after the contents, so the included list is complete when it is attached.
        // Platform is the enum member's name: "Windows", "MacOS", or "Unknown" on any other OS.
        // PackageId and CreatedUtc are fresh on each call. IncludeCredentials alone, without
        // IncludeIntegrations, leaves ContainsCredentials false.
        var manifest = new SettingsPackageManifest
        {
            Format = SettingsPackageManifest.ExpectedFormat,
            FormatVersion = CurrentFormatVersion,
            PackageId = Guid.NewGuid(),
            CreatedUtc = DateTimeOffset.UtcNow,
            ApplicationVersion = ApplicationVersionHelper.GetFormattedVersionNumber(),
            Platform = (OperatingSystem.IsWindows() ? PrintConfigurationPlatform.Windows
                : OperatingSystem.IsMacOS() ? PrintConfigurationPlatform.MacOS
                : PrintConfigurationPlatform.Unknown).ToString(),
            Contents = included,
            // Credentials live only in the integrations area, and driver data only in printing.
            ContainsCredentials = options.IncludeIntegrations && options.IncludeCredentials,
            ContainsPrinterDriverSettings = options.IncludePrinting && options.IncludePrinterDriverSettings
        };

        // The same included list backs manifest.Contents, so it reflects exactly the areas whose
        // builders ran to completion.
        return (manifest, contents);

        // The area is built before this is called, because the awaited builder is its argument. A
        // builder that throws therefore never gets its type added, and the exception leaves
        // BuildAsync. The generic parameter passes each area's DTO through with its own type.
        T Included<T>(SettingsPackageContentType type, T area)
        {
            included.Add(type);
            return area;
        }
    }

    /// <summary>
    /// This builder is static because it reads no stored settings. It runs three no-tracking
    /// queries, then joins sections to groups in memory rather than loading each group's sections
    /// through a navigation.
    /// </summary>
    private static async Task<FileNamingSettingsDto> BuildFileNamingAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // There is no OrderBy, so profiles come out in whatever order the database returns them.
        // The DTOs below carry EnsembleId but no profile Id.
        var profiles = await context.FileNamingProfiles.AsNoTracking().ToListAsync(cancellationToken);
        // Sorting here fixes the order of the NamingGroups array by DisplayIndex.
        var groups = await context.SectionNamingGroups.AsNoTracking().OrderBy(group => group.DisplayIndex).ToListAsync(cancellationToken);
        // Only sections that belong to a group are fetched, and only their two ids. The Where
        // filter is what guarantees the .Value access succeeds. Ungrouped sections never reach the
        // join below.
        var sectionGroups = await context.Sections.AsNoTracking()
            .Where(section => section.SectionNamingGroupId != null)
            .Select(section => new { section.Id, GroupId = section.SectionNamingGroupId!.Value })
            .ToListAsync(cancellationToken);

        // SectionIds is a per-group filter over the pairs loaded above, so its cost grows with
        // groups times grouped sections. For example, groups G1 and G2 with pairs (S1,G1), (S2,G1)
        // and (S3,G2) give G1 [S1,S2] and G2 [S3]. A pair whose group is not among the loaded
        // groups appears nowhere.
        return new FileNamingSettingsDto
        {
            Profiles = profiles.Select(profile => new FileNamingProfileDto
            {
                EnsembleId = profile.EnsembleId,
                FileNameTemplate = profile.FileNameTemplate,
                FileNameTemplateNeedsReview = profile.FileNameTemplateNeedsReview,
                SectionNumberStyle = profile.SectionNumberStyle,
                PlayerWithinOrchestraNumberStyle = profile.PlayerWithinOrchestraNumberStyle,
                PlayerWithinSectionNumberStyle = profile.PlayerWithinSectionNumberStyle,
                PlayerWithinOrchestraNumberStartNumber = profile.PlayerWithinOrchestraNumberStartNumber,
                DoublingText = profile.DoublingText,
                InstrumentAndNumberSeparator = profile.InstrumentAndNumberSeparator,
                UseRomanPartNumbers = profile.UseRomanPartNumbers,
                OverdubAbbreviation = profile.OverdubAbbreviation,
                SubNumberStyle = profile.SubNumberStyle,
                SubNumberSeparator = profile.SubNumberSeparator,
                SubNumberOverdubs = profile.SubNumberOverdubs,
                SubNumberInPartName = profile.SubNumberInPartName,
                CombinedPartNameStyle = profile.CombinedPartNameStyle,
                CombinedPartsSkipNumbers = profile.CombinedPartsSkipNumbers,
                NameSubNumberStyle = profile.NameSubNumberStyle,
                NameSubNumberSeparator = profile.NameSubNumberSeparator,
                FileNameStyle = profile.FileNameStyle
            }).ToArray(),
            NamingGroups = groups.Select(group => new SectionNamingGroupDto
            {
                Id = group.Id,
                EnsembleId = group.EnsembleId,
                Name = group.Name,
                DisplayIndex = group.DisplayIndex,
                Prefix = group.Prefix,
                Suffix = group.Suffix,
                NumberStyle = group.NumberStyle,
                SubNumberStyle = group.SubNumberStyle,
                SubNumberSeparator = group.SubNumberSeparator,
                NameSubNumberStyle = group.NameSubNumberStyle,
                NameSubNumberSeparator = group.NameSubNumberSeparator,
                SectionIds = sectionGroups.Where(section => section.GroupId == group.Id).Select(section => section.Id).ToArray()
            }).ToArray()
        };
    }

    /// <summary>
    /// This is an instance method because the six separator and bracket lists come from the
    /// settings store. The schemes, shorthands and quick instrumentations come from the database
    /// through the shared context.
    /// </summary>
    private async Task<InstrumentationSettingsDto> BuildInstrumentationAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Include brings each scheme's segments in with it; the Segments mapping below reads them.
        // They are then sorted by Order in memory, so segment order in the package does not depend
        // on database order.
        var schemes = await context.InstrumentationParsingSchemes.AsNoTracking()
            .Include(scheme => scheme.Segments)
            .ToListAsync(cancellationToken);
        // Restricting to ensembles with a ShorthandKey is what makes the null-forgiving
        // ShorthandKey! below hold. A null ShorthandMatches is written as an empty string.
        var ensembles = await context.Ensembles.AsNoTracking()
            .Where(ensemble => ensemble.ShorthandKey != null)
            .ToListAsync(cancellationToken);
        // Ordered so QuickInstrumentations follows DisplayIndex. A null DisplayNames becomes an
        // empty dictionary rather than null.
        var quickInstrumentations = await context.QuickInstrumentations.AsNoTracking()
            .OrderBy(item => item.DisplayIndex)
            .ToListAsync(cancellationToken);

        // The six separator and bracket arrays pass through exactly what ReadAsync returns, with
        // no substitute for an absent value. The integrations area, by contrast, replaces a null
        // DetailSeparators with an empty array.
        return new InstrumentationSettingsDto
        {
            PrimaryInstrumentationSeparators = await ReadAsync<string[]>(InstrumentationSettings.PrimaryInstrumentationSeparators),
            SecondaryInstrumentationSeparators = await ReadAsync<string[]>(InstrumentationSettings.SecondaryInstrumentationSeparators),
            TertiaryInstrumentationSeparators = await ReadAsync<string[]>(InstrumentationSettings.TertiaryInstrumentationSeparators),
            LeftBrackets = await ReadAsync<string[]>(InstrumentationSettings.LeftBrackets),
            RightBrackets = await ReadAsync<string[]>(InstrumentationSettings.RightBrackets),
            DoublingSymbols = await ReadAsync<string[]>(InstrumentationSettings.DoublingSymbols),
            ParsingSchemes = schemes.Select(scheme => new ParsingSchemeDto
            {
                Id = scheme.Id,
                EnsembleId = scheme.EnsembleId,
                Name = scheme.Name,
                IsDefault = scheme.IsDefault,
                UsesSeparatorSettings = scheme.UsesSeparatorSettings,
                PrimarySeparators = scheme.PrimarySeparators,
                SecondarySeparators = scheme.SecondarySeparators,
                TertiarySeparators = scheme.TertiarySeparators,
                LeftBrackets = scheme.LeftBrackets,
                RightBrackets = scheme.RightBrackets,
                Segments = scheme.Segments.OrderBy(segment => segment.Order).Select(segment => new ParsingSegmentDto
                {
                    Order = segment.Order,
                    Kind = segment.Kind,
                    Locator = segment.Locator,
                    Targets = segment.Targets,
                    Options = segment.Options,
                    DoublingStyle = segment.DoublingStyle
                }).ToArray()
            }).ToArray(),
            EnsembleShorthands = ensembles.Select(ensemble => new EnsembleShorthandDto
            {
                EnsembleId = ensemble.Id,
                ShorthandKey = ensemble.ShorthandKey!,
                ShorthandMatches = ensemble.ShorthandMatches ?? ""
            }).ToArray(),
            QuickInstrumentations = quickInstrumentations.Select(item => new QuickInstrumentationDto
            {
                Id = item.Id,
                EnsembleId = item.EnsembleId,
                DisplayIndex = item.DisplayIndex,
                DisplayNames = item.DisplayNames ?? new Dictionary<string, string>(),
                IsMandatory = item.IsMandatory,
                Icon = item.Icon,
                InUse = item.InUse,
                IsEditable = item.IsEditable,
                Instrumentation = item.Instrumentation,
                Structure = item.Structure
            }).ToArray()
        };
    }

    /// <summary>
    /// Without credentials the keys, ids and tokens go out empty; the manifest then says the
    /// package holds none, so an import leaves the stored ones alone.
    /// </summary>
    private async Task<IntegrationSettingsDto> BuildIntegrationsAsync(bool includeCredentials)
    {
        // With includeCredentials false, this returns "" without touching the store. With it true,
        // a stored null also becomes "". Either way every credential field is a non-null string.
        async Task<string> CredentialAsync(string name) => includeCredentials ? await ReadAsync<string>(name) ?? "" : "";

        // Only ApiKey, EpicId, ApiId, ApiToken and Key pass through CredentialAsync. Enabled
        // flags, BaseUrl, separators, search layout and default provider are read whatever
        // includeCredentials is. A package without credentials still records which integrations
        // were switched on.
        return new IntegrationSettingsDto
        {
            ArtsVision = new ArtsVisionSettingsDto
            {
                Enabled = await ReadAsync<bool>(ApisSettings.HasAv),
                ApiKey = await CredentialAsync(ApisSettings.AvApiKey),
                EpicId = await CredentialAsync(ApisSettings.AvEpicId),
                BaseUrl = await ReadAsync<string>(ApisSettings.AvBaseUrl) ?? "",
                DetailSeparators = await ReadAsync<string[]>(ApisSettings.AvDetailSeparators) ?? [],
                FallBackToMatchSectionByInstrumentName = await ReadAsync<bool>(ApisSettings.AvFallBackToMatchSectionByInstrumentName)
            },
            Daniels = new DanielsSettingsDto
            {
                Enabled = await ReadAsync<bool>(ApisSettings.HasDaniels),
                ApiId = await CredentialAsync(ApisSettings.DanielsApiId),
                ApiToken = await CredentialAsync(ApisSettings.DanielsApiToken)
            },
            Zinfonia = new ZinfoniaSettingsDto
            {
                Enabled = await ReadAsync<bool>(ApisSettings.HasZinfonia),
                Key = await CredentialAsync(ApisSettings.ZinfoniaKey)
            },
            SearchLayout = await ReadAsync<SearchLayout>(ApisSettings.SearchLayout),
            DefaultSearchProvider = await ReadAsync<LibraryDatabaseType>(ApisSettings.DefaultSearchProvider)
        };
    }

    /// <summary>
    /// All four values come from the settings store, so this builder takes no context.
    /// RenderPdfAnnotations is read from the GeneralSettings key RenderPdfAnotations, not from a
    /// PaginationSettings key.
    /// </summary>
    private async Task<PaginationSettingsDto> BuildPaginationAsync() => new()
    {
        DefaultDisplayMode = await ReadAsync<PaginationDisplayMode>(PaginationSettings.DefaultDisplayMode),
        DefaultImagePageSize = await ReadAsync<ImagePageSize>(PaginationSettings.DefaultImagePageSize),
        DisplayTwoPagePartsAsTwoUp = await ReadAsync<bool>(PaginationSettings.DisplayTwoPagePartsAsTwoUp),
        RenderPdfAnnotations = await ReadAsync<bool>(GeneralSettings.RenderPdfAnotations)
    };

    /// <summary>
    /// Four queries load ensembles, families, sections and instruments with their child
    /// collections. Ensembles are flattened to one name per culture; families, sections and
    /// instruments keep every name row with its id.
    /// </summary>
    private async Task<InstrumentLibraryDto> BuildInstrumentLibraryAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Ordered by DisplayIndex, so Ensembles follows display order. Names are included because
        // each ensemble's dictionary is built from them.
        var ensembles = await context.Ensembles.AsNoTracking().Include(ensemble => ensemble.Names)
            .OrderBy(ensemble => ensemble.DisplayIndex).ToListAsync(cancellationToken);
        // Ordered by DisplayIndex, which sets the order of the Families array.
        var families = await context.Families.AsNoTracking().Include(family => family.Names)
            .OrderBy(family => family.DisplayIndex).ToListAsync(cancellationToken);
        // Sections include two collections. AsSplitQuery loads each in its own SQL query instead
        // of one join that would multiply rows by names times abbreviations.
        var sections = await context.Sections.AsNoTracking().Include(section => section.Names).Include(section => section.Abbreviations)
            .AsSplitQuery().OrderBy(section => section.SectionDisplayIndex).ToListAsync(cancellationToken);
        // Instruments include three collections, split for the same reason. They have no OrderBy,
        // so the Instruments array follows database order.
        var instruments = await context.Instruments.AsNoTracking().Include(instrument => instrument.Names)
            .Include(instrument => instrument.Abbreviations).Include(instrument => instrument.Memberships)
            .AsSplitQuery().ToListAsync(cancellationToken);

        // DefaultEnsembleId comes from the settings store, not from an ensemble row. Grouping by
        // culture first keeps ToDictionary from ever meeting a duplicate key, and First() cannot
        // throw on a group. For example, en names [A, B (default)] and de names [C] give { en: B,
        // de: C }.
        return new InstrumentLibraryDto
        {
            DefaultEnsembleId = await ReadAsync<Guid>(InstrumentationSettings.DefaultEnsembleId),
            // One name per culture, the culture's default where it has one.
            Ensembles = ensembles.Select(ensemble => new EnsembleDto
            {
                Id = ensemble.Id,
                IsBuiltIn = ensemble.IsBuiltIn,
                DisplayIndex = ensemble.DisplayIndex,
                Names = ensemble.Names.GroupBy(name => name.Culture)
                    .ToDictionary(names => names.Key, names => (names.FirstOrDefault(name => name.IsDefault) ?? names.First()).Name)
            }).ToArray(),
            Families = families.Select(family => new FamilyDto
            {
                Id = family.Id,
                DisplayIndex = family.DisplayIndex,
                Names = family.Names.Select(name => new LocalizedNameDto
                {
                    Id = name.Id, Name = name.Name, Culture = name.Culture, IsDefault = name.IsDefault, IsPlural = name.IsPlural
                }).ToArray()
            }).ToArray(),
            Sections = sections.Select(section => new SectionDto
            {
                Id = section.Id,
                EnsembleId = section.EnsembleId,
                Role = section.Role,
                Kind = section.Kind,
                IsBuiltIn = section.IsBuiltIn,
                IsEnabled = section.IsEnabled,
                FamilyId = section.FamilyId,
                SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex,
                SectionDisplayIndex = section.SectionDisplayIndex,
                Names = section.Names.Select(name => new LocalizedNameDto
                {
                    Id = name.Id, Name = name.Name, Culture = name.Culture, IsDefault = name.IsDefault, IsPlural = name.IsPlural
                }).ToArray(),
                Abbreviations = section.Abbreviations.Select(abbreviation => new LocalizedAbbreviationDto
                {
                    Id = abbreviation.Id, Name = abbreviation.Name, Culture = abbreviation.Culture, IsDefault = abbreviation.IsDefault
                }).ToArray()
            }).ToArray(),
            // Sections are carried as memberships, so DisplayIndex and SectionId stay unset.
            Instruments = instruments.Select(instrument => new InstrumentDto
            {
                Id = instrument.Id,
                Uic = instrument.UIC,
                FamilyId = instrument.FamilyId,
                Memberships = instrument.Memberships.Select(membership => new InstrumentMembershipDto
                {
                    SectionId = membership.SectionId, IsBuiltIn = membership.IsBuiltIn
                }).ToArray(),
                Names = instrument.Names.Select(name => new LocalizedNameDto
                {
                    Id = name.Id, Name = name.Name, Culture = name.Culture, IsDefault = name.IsDefault, IsPlural = name.IsPlural
                }).ToArray(),
                Abbreviations = instrument.Abbreviations.Select(abbreviation => new LocalizedAbbreviationDto
                {
                    Id = abbreviation.Id, Name = abbreviation.Name, Culture = abbreviation.Culture, IsDefault = abbreviation.IsDefault
                }).ToArray()
            }).ToArray()
        };
    }

    /// <summary>
    /// Section defaults carry their part overrides, which is how a current package holds the
    /// bumper horn, so PrintBumperHorn stays unset. Driver data goes out only when asked for.
    /// </summary>
    private async Task<PrintingSettingsDto> BuildPrintingAsync(ApplicationDbContext context, bool includeDriverSettings, CancellationToken cancellationToken)
    {
        // Papers, section defaults and configurations are each loaded in one query with no
        // ordering. Within each section default, part overrides are sorted by DisplayIndex in
        // memory.
        var papers = await context.Papers.AsNoTracking().ToListAsync(cancellationToken);
        // Include loads each default's PartOverrides, which the nested mapping below reads.
        // Without this, SectionDefaults would go out with no overrides.
        var defaults = await context.SectionPrintDefaults.AsNoTracking().Include(item => item.PartOverrides).ToListAsync(cancellationToken);
        // Each configuration row may hold a Windows DevMode payload, a Mac archived print info,
        // both, or neither. Each is mapped separately below.
        var configurations = await context.PrintConfigurations.AsNoTracking().ToListAsync(cancellationToken);

        // Behaviour's SinglePrinterModePrinterName is the global setting. The PrinterName in each
        // driver payload is the configuration's own SinglePrinterModePrinterName column, with null
        // written as "". For example, includeDriverSettings true with a DevModeArray but no
        // MacArchivedPrintInfo yields Windows settings and a null Mac entry; with
        // includeDriverSettings false, both are null for every configuration.
        return new PrintingSettingsDto
        {
            Behaviour = new PrintingBehaviourSettingsDto
            {
                SinglePrinterMode = await ReadAsync<bool>(PrintSettings.SinglePrinterMode),
                SinglePrinterModePrinterName = await ReadAsync<string>(PrintSettings.SinglePrinterModePrinterName),
                SingleFirstPageAccordion = await ReadAsync<bool>(PrintSettings.SingleFirstPageAccordion),
                PreferMetadata = await ReadAsync<bool>(PrintSettings.PreferMetadata),
                SaveToMetadataOnPrint = await ReadAsync<bool>(PrintSettings.SaveToMetadataOnPrint),
                PrintFilesInReverseOrder = await ReadAsync<bool>(PrintSettings.PrintFilesInReverseOrder),
                PrintCopiesInReverseOrder = await ReadAsync<bool>(PrintSettings.PrintCopiesInReverseOrder)
            },
            Papers = papers.Select(paper => new PaperUseDto
            {
                Id = paper.Id,
                BuiltInKey = paper.BuiltInKey,
                Name = paper.Name,
                WidthMillimeters = paper.WidthMm,
                HeightMillimeters = paper.HeightMm,
                PaperKind = paper.PaperKind,
                PaperType = paper.PaperType,
                IsCustom = paper.IsCustom,
                Single = paper.Single,
                DoubleLong = paper.DoubleLong,
                DoubleShort = paper.DoubleShort,
                TwoUp = paper.TwoUp,
                Booklet = paper.Booklet
            }).ToArray(),
            SectionDefaults = defaults.Select(item => new SectionPrintDefaultDto
            {
                Id = item.Id,
                Name = item.Name,
                SectionId = item.SectionId,
                PaperId = item.PaperId,
                DisplayNames = item.DisplayNames ?? new Dictionary<string, string>(),
                DefaultNumCopies = item.DefaultNumCopies,
                DefaultPrintType = item.DefaultPrintType,
                DefaultPrintPartNumbers = item.DefaultPrintPartNumbers,
                DeskNumberPrefix = item.DeskNumberPrefix,
                CopyNumbering = item.CopyNumbering,
                PartOverrides = item.PartOverrides.OrderBy(partOverride => partOverride.DisplayIndex).Select(partOverride => new PartPrintOverrideDto
                {
                    DisplayIndex = partOverride.DisplayIndex,
                    PartNumber = partOverride.PartNumber,
                    Designation = partOverride.Designation,
                    InstrumentId = partOverride.InstrumentId,
                    PaperId = partOverride.PaperId,
                    NumCopies = partOverride.NumCopies,
                    PrintType = partOverride.PrintType,
                    PrintPartNumbers = partOverride.PrintPartNumbers,
                    DeskNumberPrefix = partOverride.DeskNumberPrefix,
                    CopyNumbering = partOverride.CopyNumbering
                }).ToArray()
            }).ToArray(),
            Configurations = configurations.Select(configuration => new PrintConfigurationDto
            {
                Id = configuration.Id,
                PaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                ScaleMode = configuration.ScaleMode,
                Alignment = configuration.Alignment,
                EnableTwoUpShrinkCompensation = configuration.EnableTwoUpShrinkCompensation,
                ImpositionMode = configuration.ImpositionMode,
                PrintableAreaCompensationMode = configuration.PrintableAreaCompensationMode,
                PrintableAreaMode = configuration.PrintableAreaMode,
                MultiPrinterModePrinterName = configuration.MultiPrinterModePrinterName,
                // Each platform's payload is written only where this configuration holds one.
                WindowsDriverSettings = includeDriverSettings && configuration.DevModeArray is { } devMode
                    ? new WindowsPrinterDriverSettingsDto
                    {
                        PrinterName = configuration.SinglePrinterModePrinterName ?? "",
                        DriverVersion = configuration.SinglePrinterModeDriverVersion ?? "",
                        DevModeArray = devMode
                    }
                    : null,
                MacDriverSettings = includeDriverSettings && configuration.MacArchivedPrintInfo is { } printInfo
                    ? new MacPrinterDriverSettingsDto
                    {
                        PrinterName = configuration.SinglePrinterModePrinterName ?? "",
                        ArchivedPrintInfo = printInfo
                    }
                    : null
            }).ToArray()
        };
    }

    /// <summary>
    /// This builder is static because it reads no stored settings. Canvas objects for every
    /// template are fetched in one query and then matched to their template in memory.
    /// </summary>
    private static async Task<PageTemplateSettingsDto> BuildPageTemplatesAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // The template types go out in database order, with only Id and Name.
        var types = await context.CanvasTemplateTypes.AsNoTracking().ToListAsync(cancellationToken);
        // Ordered by DisplayIndex, so the Templates array follows display order.
        var templates = await context.CanvasTemplates.AsNoTracking().OrderBy(template => template.DisplayIndex).ToListAsync(cancellationToken);
        // Objects with no TemplateId are excluded. An object whose TemplateId matches none of the
        // loaded templates is not written under any of them.
        var canvasObjects = await context.CanvasObjects.AsNoTracking().Where(canvasObject => canvasObject.TemplateId != null).ToListAsync(cancellationToken);

        // Each template's CanvasObjects is a filter over the whole loaded object list, converted
        // through CanvasObjectModel.FromEntity. The work grows with templates times objects.
        return new PageTemplateSettingsDto
        {
            TemplateTypes = types.Select(type => new CanvasTemplateTypeDto { Id = type.Id, Name = type.Name }).ToArray(),
            Templates = templates.Select(template => new CanvasTemplateDto
            {
                Id = template.Id,
                DisplayName = template.DisplayName,
                DisplayIndex = template.DisplayIndex,
                IsMandatory = template.IsMandatory,
                IsInUse = template.IsInUse,
                CanAddRemoveObjects = template.CanAddRemoveObjects,
                IsEditable = template.IsEditable,
                Type = template.Type,
                TemplateTypeId = template.TemplateTypeId,
                CanvasObjects = canvasObjects.Where(canvasObject => canvasObject.TemplateId == template.Id)
                    .Select(CanvasObjectModel.FromEntity).ToArray()
            }).ToArray()
        };
    }

    /// <summary>
    /// This is the only place the settings service is called. Every builder that uses it is an
    /// instance method, while BuildFileNamingAsync and BuildPageTemplatesAsync, which never call
    /// it, are static.
    /// </summary>
    private Task<T?> ReadAsync<T>(string name) => _settingsService.ReadSettingAsync<T>(name);
}
