/*
 * Owns the ensemble-specific parsing scheme and turns instrumentation text into section player
 * allocations and back again. Initialise records the ensemble, designation words and overdub
 * abbreviation, then starts an asynchronous load. Every async member awaits that cached task and
 * starts it on first use if Initialise was never called. The load returns a parse context through
 * the task and stores a format context in a field. Parsing hands text to the engine and applies
 * the result to SectionModel rows, while formatting converts rows back to an Instrumentation for
 * the engine to write.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentationParsing.Persistence;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.InstrumentationParsing;

/// <summary>
/// The application-wide instrumentation parsing service: the single place that owns
/// the currently loaded parsing scheme and parses instrumentation text anywhere it is
/// typed - the performance instrumentation field, by-section counts, or a
/// section's player allocation.
///
/// Parsing needs the ensemble's sections (for next-section fills, extra/overdub
/// sections and "of section" run-down forms); consumers feed those in by
/// calling <see cref="Initialise"/>, exactly as they keep several sections'
/// instrumentation strings in step - it is derivative text, instrumentation is the model.
/// </summary>
public sealed class InstrumentationParsingService : IInstrumentationParsingService
{
    private readonly IInstrumentationParsingSchemeService _schemes;
    private readonly IInstrumentsService _instrumentsService;
    private readonly ISectionsService _sectionsService;
    private readonly IInstrumentationParsingEngine _engine;

    private string? _overdubAbbreviation;
    private int _loadVersion;
    /// <summary>
    /// Cached load of the parse context, null until first use or Initialise. It completes with null
    /// when the ensemble has no scheme or its scheme lacks any separator or bracket kind, and
    /// callers treat that as unable to parse.
    /// </summary>
    private Task<InstrumentationParsingContext?>? _parseContext;
    /// <summary>
    /// Usable before any load finishes: the built-in Daniels scheme with an empty vocabulary, so
    /// BuildInstrumentationString can write text at once. Each load replaces it, and sets it to
    /// null when the ensemble has no scheme, after which formatting yields an empty string.
    /// </summary>
    private InstrumentationParsingContext? _formatContext =
        CreateFormatContext(BuiltInSchemes.DanielsOrchestraScheme.Create(), PartDesignationWords.None);
    private PartDesignationWords _designations = PartDesignationWords.None;
    /// <summary>
    /// Defaults to the symphony orchestra, the only ensemble that falls back to the built-in scheme
    /// when it has no stored default.
    /// </summary>
    private Guid _ensembleId = BuiltInEnsembles.SymphonyOrchestraId;
    // The current ensemble's scheme says how instrumentation is written, so it
    // says whether writing it (and so changing an existing row's instrumentation)
    // should ask for confirmation at all.
    private bool _hasTextNotation = true;

    public InstrumentationParsingService(
        IInstrumentationParsingSchemeService schemes,
        IInstrumentsService instrumentsService,
        ISectionsService sectionsService,
        IInstrumentationParsingEngine engine)
    {
        _schemes = schemes;
        _instrumentsService = instrumentsService;
        _sectionsService = sectionsService;
        _engine = engine;
    }

    /// <summary>
    /// Sets the ensemble (and its designation conventions/abbreviation) the parser
    /// should use, loading that ensemble's scheme (which carries its own
    /// vocabulary - instruments and extra section names - and dialect).
    /// </summary>
    public void Initialise(
        Guid? ensembleId = null,
        PartDesignationWords? designations = null,
        string? overdubAbbreviation = null)
    {
        // Null arguments mean the defaults, so Initialise() with no arguments resets to the
        // symphony orchestra with no designation words and no overdub abbreviation.
        _ensembleId = ensembleId ?? BuiltInEnsembles.SymphonyOrchestraId;
        _designations = designations ?? PartDesignationWords.None;
        _overdubAbbreviation = overdubAbbreviation;

        // Restart loading, so ensemble-specific names are respected if the user
        // changes ensemble after this service has already been initialised.
        _parseContext = LoadParseContextAsync();
    }

    /// <inheritdoc />
    public async Task<bool> HasTextNotationAsync()
    {
        // Awaited only for its side effect: the load sets _hasTextNotation, which stays true until
        // a load finds no scheme.
        await (_parseContext ??= LoadParseContextAsync());
        return _hasTextNotation;
    }

    /// <summary>
    /// Keeps each section's player list aligned with its instrumentation text. A blank
    /// instrumentation, or one the ensemble has no parsing scheme for, clears the list.
    /// </summary>
    public async Task BuildSectionsList(string instrumentation, ObservableCollection<SectionModel> sections)
    {
        // Blank text never starts a scheme load and goes straight to the clearing branch.
        var context = string.IsNullOrWhiteSpace(instrumentation) ? null : await (_parseContext ??= LoadParseContextAsync());
        if (context is null)
        {
            foreach (var section in sections)
            {
                section.NumberOfPlayersInSection = 0;
                section.Players = [];
            }
            return;
        }

        // Only sections tagged by the parsed text change, and the rest keep their players.
        _engine.Parse(instrumentation, context).ApplyTo(sections);
    }

    /// <inheritdoc />
    public async Task<Instrumentation?> ParseAsync(string instrumentation)
    {
        // Blank text returns null without loading, just as an ensemble without a readable scheme
        // does, so the result alone does not tell the two apart.
        if (string.IsNullOrWhiteSpace(instrumentation)) return null;
        var context = await (_parseContext ??= LoadParseContextAsync());
        return context is null ? null : _engine.Parse(instrumentation, context);
    }

    /// <inheritdoc />
    public void ApplyTo(Instrumentation instrumentation, ObservableCollection<SectionModel> sections)
        => instrumentation.ApplyTo(sections);

    /// <inheritdoc />
    public async Task<string> FormatAsync(Instrumentation instrumentation)
    {
        // Awaited so that _formatContext reflects the current ensemble before
        // BuildInstrumentationString reads it.
        await (_parseContext ??= LoadParseContextAsync());
        // Filled from the instrumentation, so sections it does not tag keep the values GetSections
        // returns.
        var sections = new ObservableCollection<SectionModel>(_sectionsService.GetSections(_ensembleId));
        instrumentation.ApplyTo(sections);
        return BuildInstrumentationString(sections);
    }

    /// <inheritdoc />
    public string BuildInstrumentationString(ObservableCollection<SectionModel> sections)
    {
        // Synchronous, so it uses whichever format context the latest completed load left. Null
        // here means the ensemble has no scheme.
        if (_formatContext is null) return "";
        var instrumentation = sections.ToInstrumentation();
        return _engine.Format(instrumentation, _formatContext);
    }

    private async Task<InstrumentationParsingContext?> LoadParseContextAsync()
    {
        // The fallback applies only to the symphony orchestra. Any other ensemble without a
        // default scheme gets no text notation at all.
        var version = ++_loadVersion;
        var ensembleId = _ensembleId;
        var designations = _designations;
        var overdubAbbreviation = _overdubAbbreviation;
        var loaded = await _schemes.GetDefaultSchemeAsync(ensembleId);
        if (loaded is null && ensembleId == BuiltInEnsembles.SymphonyOrchestraId)
            loaded = new LoadedParsingScheme(
                BuiltInSchemes.DanielsOrchestraScheme.Create(), false);

        // A scheme that can write but not read still counts as text notation, because only a
        // missing scheme turns it off.
        var current = version == _loadVersion;
        if (current) _hasTextNotation = loaded is not null;
        if (loaded is null)
        {
            if (current) _formatContext = null;
            return null;
        }

        var (parseContext, formatContext) = await CreateContextsAsync(
            loaded,
            ensembleId,
            _instrumentsService,
            _sectionsService,
            designations,
            overdubAbbreviation);
        if (version == _loadVersion) _formatContext = formatContext;
        return parseContext;
    }

    /// <summary>
    /// Builds the parse/format contexts for a loaded ensemble scheme. Both use the
    /// Daniels slash-doubling style; format uses the default separators and brackets of
    /// <see cref="BuiltInSchemes.DanielsOrchestraScheme"/> when the scheme asks for them,
    /// parse always uses the scheme's own. Instrument and section names come from the
    /// ensemble's own loaded rows.
    /// </summary>
    public static async Task<(InstrumentationParsingContext Parse, InstrumentationParsingContext Format)> CreateContextsAsync(
        LoadedParsingScheme loaded,
        Guid ensembleId,
        IInstrumentsService instrumentsService,
        ISectionsService sectionsService,
        PartDesignationWords designations,
        string? overdubAbbreviation = null)
    {
        var scheme = loaded.Scheme;
        // Materialised once because it is searched for the Extra section and also supplies the id
        // set passed to the vocabulary loader.
        var sections = sectionsService.GetSections(ensembleId).ToArray();

        // The extra ("in addition") section - the ensemble's overdub Extra section.
        var extraSectionId = sections.FirstOrDefault(s => s.Role == SectionRole.Extra)?.Id;

        var instrumentVocabulary = await InstrumentationVocabulary.LoadAsync(scheme, instrumentsService, sectionsService, sections.Select(s => s.Id).ToHashSet());

        // When the loaded scheme asks for separator settings, only the format context gets the
        // Daniels default separators and brackets. The readability check below still tests the
        // scheme's own lists, so such a scheme can write with the defaults yet be unable to read.
        var scheme_ = loaded.UsesSeparatorSettings
            ? scheme with
            {
                PrimarySeparators = BuiltInSchemes.DanielsOrchestraScheme.DefaultPrimarySeparators,
                SecondarySeparators = BuiltInSchemes.DanielsOrchestraScheme.DefaultSecondarySeparators,
                TertiarySeparators = BuiltInSchemes.DanielsOrchestraScheme.DefaultTertiarySeparators,
                LeftBrackets = BuiltInSchemes.DanielsOrchestraScheme.DefaultLeftBrackets,
                RightBrackets = BuiltInSchemes.DanielsOrchestraScheme.DefaultRightBrackets
            }
            : scheme;
        var formatContext = CreateFormatContext(scheme_, designations, instrumentVocabulary, extraSectionId, overdubAbbreviation);

        // Only schemes with all separators and brackets can read existing
        // instrumentation text; the others can still write it.
        if (scheme.PrimarySeparators.Count == 0 ||
            scheme.SecondarySeparators.Count == 0 ||
            scheme.TertiarySeparators.Count == 0 ||
            scheme.LeftBrackets.Count == 0 ||
            scheme.RightBrackets.Count == 0)
            return (null!, formatContext);

        // Built from the unmodified scheme, with the same vocabulary, Extra section id, overdub
        // abbreviation and designation words as the format context.
        var parseContext = new InstrumentationParsingContext(scheme, instrumentVocabulary,
            new DanielsSlashDoublingStyle(overdubAbbreviation, designations), designations)
        {
            ExtraSectionId = extraSectionId
        };
        return (parseContext, formatContext);
    }

    /// <summary>
    /// Serves both the field's initial value, with no vocabulary or Extra section, and each loaded
    /// scheme. A null vocabulary becomes InstrumentationVocabulary.Empty.
    /// </summary>
    private static InstrumentationParsingContext CreateFormatContext(
        ParsingSchemeDefinition scheme,
        PartDesignationWords designations,
        InstrumentationVocabulary? vocabulary = null,
        Guid? extraSectionId = null,
        string? overdubAbbreviation = null) =>
        new(scheme, vocabulary ?? InstrumentationVocabulary.Empty, new DanielsSlashDoublingStyle(overdubAbbreviation, designations), designations)
        {
            ExtraSectionId = extraSectionId
        };
}
