/*
 * Builds editing state for any ensemble, given its id. LoadEnsembleAsync returns a light snapshot,
 * and it reads the Text Notation flag through a parsing service set to default wording.
 * CreateEditorAsync loads the editing settings first, because the parsing service is set up with
 * their designation words. It then reads the flag, formats any given structure into the seed text,
 * and gathers the disabled section ids for the editor. Each parsing service is resolved from the
 * container and initialised for the ensemble before any other call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Lang;
using rallezo.Services.FileNaming;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.FileNaming;
using Microsoft.Extensions.DependencyInjection;

namespace rallezo.ViewModels.Settings.Instrumentation;

/// <summary>
///     Opens any ensemble's instrumentation for editing, not only the ensemble in context: loads its sections and
///     <c>Text Notation</c> flag, initialises a parsing service for it and builds the editor.
/// </summary>
public sealed class QuickInstrumentationEditing : IQuickInstrumentationEditing
{
    private readonly IFileNamingProfileService _fileNamingProfileService;
    private readonly Services.InstrumentsAndSections.IInstrumentsService _instrumentsService;
    private readonly Services.InstrumentsAndSections.ISectionsService _sectionsService;
    private readonly ISectionNamingGroupService _sectionNamingGroupService;
    private readonly ISectionGroupNumberingService _sectionGroupNumbering;
    private readonly IServiceProvider _serviceProvider;
    private readonly TranslationSource _translationSource;

    public QuickInstrumentationEditing(
        IFileNamingProfileService fileNamingProfileService,
        Services.InstrumentsAndSections.IInstrumentsService instrumentsService,
        Services.InstrumentsAndSections.ISectionsService sectionsService,
        ISectionNamingGroupService sectionNamingGroupService,
        ISectionGroupNumberingService sectionGroupNumbering,
        IServiceProvider serviceProvider,
        TranslationSource translationSource)
    {
        _fileNamingProfileService = fileNamingProfileService;
        _instrumentsService = instrumentsService;
        _sectionsService = sectionsService;
        _sectionNamingGroupService = sectionNamingGroupService;
        _sectionGroupNumbering = sectionGroupNumbering;
        _serviceProvider = serviceProvider;
        _translationSource = translationSource;
    }

    public async Task<QuickInstrumentationEnsemble> LoadEnsembleAsync(Guid ensembleId)
    {
        // Default wording is enough here, since only the Text Notation flag is read.
        var parsing = CreateParsing(ensembleId, null);
        return new QuickInstrumentationEnsemble(await parsing.HasTextNotationAsync(), SectionsOf(ensembleId));
    }

    public async Task<QuickInstrumentationEditorViewModel> CreateEditorAsync(Guid ensembleId, Services.InstrumentationParsing.Model.Instrumentation? structure,
        string text = "")
    {
        // The settings must load before CreateParsing, which needs their DesignationWords.
        var settings = await InstrumentationEditingSettings.LoadAsync(
            ensembleId, _fileNamingProfileService, _instrumentsService, _sectionNamingGroupService, _translationSource);

        var parsing = CreateParsing(ensembleId, settings.DesignationWords);
        bool hasTextNotation = await parsing.HasTextNotationAsync();
        // A supplied structure wins over the text argument: the text is replaced by the formatted
        // structure, even without Text Notation, and the editor then discards it.
        if (structure is not null)
            text = await parsing.FormatAsync(structure);

        // The disabled set comes from a query that includes disabled sections, filtered down to
        // those not enabled. Both the editor and LoadEnsembleAsync get sections from SectionsOf.
        return new QuickInstrumentationEditorViewModel(
            _translationSource, ensembleId, SectionsOf(ensembleId), settings, parsing, _sectionGroupNumbering,
            hasTextNotation,
            structure,
            text,
            _sectionsService.GetSections(ensembleId, includeDisabled: true)
                .Where(s => !s.IsEnabled).Select(s => s.Id).ToHashSet());
    }

    /// <summary>
    /// Sections are sorted by SectionDisplayIndex, so the editor's rows and the Summarise output
    /// follow display order.
    /// </summary>
    private IReadOnlyList<SectionModel> SectionsOf(Guid ensembleId) =>
        _sectionsService.GetSections(ensembleId).OrderBy(s => s.SectionDisplayIndex).ToArray();

    /// <param name="designations">The editor's resolved wording; <c>null</c> for the service's defaults.</param>
    private IInstrumentationParsingService CreateParsing(Guid ensembleId, PartDesignationWords? designations)
    {
        IInstrumentationParsingService service = _serviceProvider.GetRequiredService<IInstrumentationParsingService>();
        // Initialise runs before the service is returned, so callers never see it uninitialised.
        service.Initialise(ensembleId, designations);
        return service;
    }
}
