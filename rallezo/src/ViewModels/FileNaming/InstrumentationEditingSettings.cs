/*
 * Gathers everything the instrumentation editor needs for one ensemble into a single immutable
 * record. LoadAsync awaits the ensemble's file naming profile and its section group settings. From
 * these it derives the player build settings, instrument catalogue, file name generation settings,
 * group numbering and doubling style, with designation words taken from the current UI culture.
 * Nothing is recomputed afterwards, so a changed culture or profile needs a new LoadAsync call.
 */
using rallezo.Lang;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// Immutable snapshot of the instrumentation editor's shared settings.
/// </summary>
public sealed record InstrumentationEditingSettings(
    PlayerBuildSettings PlayerBuildSettings,
    InstrumentCatalogue Catalogue,
    FileNameGenerationSettings FileNameGeneration,
    SectionGroupNumberingConfiguration GroupNumbering,
    int StartNumber,
    IDoublingStyle DoublingStyle,
    PartDesignationWords DesignationWords)
{
    /// <summary>
    /// Loads settings for the given ensemble, resolving the file naming profile,
    /// section group numbering configuration, instrument abbreviations, and section mappings.
    /// </summary>
    public static async Task<InstrumentationEditingSettings> LoadAsync(
        Guid ensembleId,
        IFileNamingProfileService fileNamingProfileService,
        IInstrumentsService instrumentsService,
        ISectionNamingGroupService sectionNamingGroupService,
        TranslationSource translationSource)
    {
        FileNamingProfileModel profile = await fileNamingProfileService.GetForEnsembleAsync(ensembleId);
        SectionNamingGroupSettingsData groupSettings = await sectionNamingGroupService.LoadAsync(ensembleId);

        // The words follow the culture active at load time and are shared by the doubling style
        // and the record itself.
        PartDesignationWords designationWords = PartDesignationWordsFactory.Create(translationSource.CurrentCulture);
        // Materialised once, so player building and the catalogue use the same items and the
        // service is enumerated only once.
        InstrumentAbbreviationModel[] abbreviations = instrumentsService.GetAbbreviations().ToArray();
        // The same group settings feed both player building and group numbering below, keeping the
        // two consistent.
        PlayerBuildSettings playerBuildSettings =
            profile.PlayerBuildSettings(abbreviations, new PartDesignationPatterns(translationSource.GetStringWithLiteralArguments), groupSettings);
        IEnumerable<InstrumentAbbreviationModel> abbreviationList = abbreviations;
        // The lookup maps each instrument id to its section ids; one instrument may belong to
        // several sections.
        ILookup<Guid, Guid> sectionMap = await instrumentsService.GetSectionIdsByInstrumentIdAsync();
        InstrumentCatalogue catalogue = new(abbreviationList, sectionMap);

        FileNameGenerationSettings fileNameGeneration = FileNameGenerationSettings.From(profile);

        // Group numbering combines the ensemble's group settings with the profile's sub-number
        // option.
        SectionGroupNumberingConfiguration groupNumbering =
            new(groupSettings, profile.SubNumbers);

        IDoublingStyle doublingStyle = new DanielsSlashDoublingStyle(
            profile.OverdubAbbreviation, designationWords);

        // StartNumber is taken directly from the profile's orchestra-wide player start number.
        return new InstrumentationEditingSettings(
            playerBuildSettings,
            catalogue,
            fileNameGeneration,
            groupNumbering,
            profile.PlayerWithinOrchestraNumberStartNumber,
            doublingStyle,
            designationWords);
    }
}
