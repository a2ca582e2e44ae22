/*
 * Keeps one editing session over an ensemble's sections in two views: the section models edited
 * directly, and an optional Text Notation string. An edit in any section view model runs the
 * shared context callback into UpdateInstrumentationString, which rebuilds the string.
 * UpdateSectionsCommand goes the other way, parsing the string and applying it to the sections.
 * Parts in disabled sections are captured once at construction and appended again in ToStructure,
 * so saving keeps them. File numbers are worked out on demand from the unsaved Sections, and
 * Dispose releases the per-section view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using rallezo.Lang;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.FileNaming;
using rallezo.Services.FileNaming;
using ReactiveUI;
using Splat;

namespace rallezo.ViewModels.Settings.Instrumentation;

public sealed class QuickInstrumentationEditorViewModel : ReactiveObject, IDisposable
{
    private readonly TranslationSource _translationSource;
    private readonly InstrumentationEditingSettings _settings;
    private readonly IInstrumentationParsingService _parsing;
    private readonly ISectionGroupNumberingService _sectionGroupNumbering;
    private readonly Guid _ensembleId;

    /// <param name="hasTextNotation">Whether the ensemble uses Text Notation; without it the instrumentation string stays empty.</param>
    /// <param name="structure">The current roster, applied to <see cref="Sections"/>; <c>null</c> for a fresh editor.</param>
    /// <param name="text">The parenthesised notation to seed the string with; ignored without <c>Text Notation</c>.</param>
    /// <param name="disabledSectionIds">The ensemble's disabled sections, whose parts in the roster are kept aside.</param>
    public QuickInstrumentationEditorViewModel(
        TranslationSource translationSource,
        Guid ensembleId,
        IEnumerable<SectionModel> sections,
        InstrumentationEditingSettings settings,
        IInstrumentationParsingService parsing,
        ISectionGroupNumberingService sectionGroupNumbering,
        bool hasTextNotation,
        Services.InstrumentationParsing.Model.Instrumentation? structure,
        string text,
        IReadOnlySet<Guid>? disabledSectionIds = null)
    {
        _translationSource = translationSource;
        _ensembleId = ensembleId;
        _settings = settings;
        _parsing = parsing;
        _sectionGroupNumbering = sectionGroupNumbering;

        HasTextNotation = hasTextNotation;
        // The collection is new, but it holds the caller's section objects, so the DoublingStyle
        // loop and ApplyTo below change those objects in place.
        Sections = new ObservableCollection<SectionModel>(sections);
        foreach (SectionModel section in Sections)
            section.DoublingStyle = settings.DoublingStyle;

        // The roster is applied before the section view models are built, so they start from it.
        if (structure is not null)
            structure.ApplyTo(Sections);

        // Parts played in disabled sections are kept aside: the roster still records them.
        SectionAllocation[] disabledParts = structure is null
            ? System.Array.Empty<SectionAllocation>()
            : structure.Sections.Where(a => (disabledSectionIds?.Contains(a.SectionId) ?? false) && a.PlayerCount > 0).ToArray();
        // This is a snapshot taken once: later edits to the text or the sections never change it,
        // so DisabledPartCount stays fixed for the editor's life. A null disabledSectionIds set or
        // a null structure leaves it empty.
        _disabledParts = disabledParts;

        // The ids are copied once, so the context's lambda returns this fixed array rather than
        // reading Sections on each call.
        var sectionIds = Sections.Select(s => s.Id).ToArray();
        // All section view models share this context. Settings are read through lambdas, so each
        // call sees _settings' current values. Any section change runs UpdateInstrumentationString
        // and ignores its argument, and file numbers come from FileNumbersOf.
        var context = new SectionPlayersContext(
            () => _settings.PlayerBuildSettings,
            () => _settings.Catalogue,
            () => sectionIds,
            _ => UpdateInstrumentationString(),
            FileNumbersOf);

        SectionViewModels = Sections.Select(s => new SectionViewModel(s, translationSource, context)).ToArray();

        // Without Text Notation the seed text is thrown away and the string starts empty.
        _instrumentation = hasTextNotation ? text : string.Empty;

        UpdateSectionsCommand = ReactiveCommand.CreateFromTask(UpdateSectionsAsync);
        UpdateInstrumentationStringCommand = ReactiveCommand.Create<SectionModel>(_ => UpdateInstrumentationString());
    }

    public ObservableCollection<SectionModel> Sections { get; }
    public IReadOnlyList<SectionViewModel> SectionViewModels { get; }

    /// <summary>
    ///     Whether the ensemble uses Text Notation; without it the instrumentation string is neither shown nor derived.
    /// </summary>
    public bool HasTextNotation { get; }

    private string _instrumentation;

    /// <summary>
    ///     The Text Notation view of the instrumentation. Kept empty when the ensemble does not use Text Notation.
    /// </summary>
    public string Instrumentation
    {
        get => _instrumentation;
        set => this.RaiseAndSetIfChanged(ref _instrumentation, value);
    }

    /// <summary>
    /// This value is computed on each read and never stored. Section edits do not announce it, so
    /// PlayersChanged raises its change notice by hand.
    /// </summary>
    public bool HasPlayers => Sections.Any(s => s.NumberOfPlayersInSection > 0);

    /// <summary>
    ///     Re-seeds the sections from the string; without Text Notation, or when the string does not parse, clears their players.
    /// </summary>
    public ReactiveCommand<Unit, Unit> UpdateSectionsCommand { get; }

    /// <summary>Re-derives the string from the tree model after an edit to the roster.</summary>
    public ReactiveCommand<SectionModel, Unit> UpdateInstrumentationStringCommand { get; }

    private readonly IReadOnlyList<SectionAllocation> _disabledParts;

    /// <summary>The parts played in sections that are toggled off — they vanish from <see cref="WrittenText"/> and must be warned about.</summary>
    public int DisabledPartCount => _disabledParts.Sum(a => a.PlayerCount);

    public bool HasDisabledParts => DisabledPartCount > 0;

    /// <summary>
    /// The count goes in as a literal string argument; for example, disabled allocations of 1 and 2
    /// players give 3.
    /// </summary>
    public string DisabledPartsMessage => _translationSource
        .GetStringWithLiteralArguments("QuickInstrumentationDisabledParts", DisabledPartCount.ToString());

    /// <summary>
    ///     The instrumentation string built from the current sections; empty without Text Notation.
    /// </summary>
    public string WrittenText =>
        HasTextNotation ? _parsing.BuildInstrumentationString(Sections) : string.Empty;

    /// <summary>
    ///     The roster to save: the sections with players, plus the parts kept aside for disabled sections.
    /// </summary>
    public Services.InstrumentationParsing.Model.Instrumentation ToStructure()
    {
        // The disabled sections' parts are no longer in the sections and would otherwise not be saved.
        Services.InstrumentationParsing.Model.Instrumentation roster =
            Sections.Where(s => s.NumberOfPlayersInSection > 0).ToInstrumentation(_ensembleId);
        // Disabled parts follow the live roster. For example, live section A with 4 players and a
        // kept-aside C with 1 are saved as A 4 then C 1.
        return roster with { Sections = [.. roster.Sections, .. _disabledParts] };
    }

    private async Task UpdateSectionsAsync()
    {
        // Without Text Notation, parsing is skipped and the null branch runs, so the command then
        // clears every section, just as it does when the string fails to parse.
        Services.InstrumentationParsing.Model.Instrumentation? structure = HasTextNotation ? await _parsing.ParseAsync(Instrumentation) : null;
        if (structure is null)
        {
            foreach (SectionModel section in Sections)
            {
                section.NumberOfPlayersInSection = 0;
                // Both the count and the player list are reset, so no stale players survive the
                // clear.
                section.Players = System.Array.Empty<Services.InstrumentationParsing.Model.PlayerSpec>();
            }
        }
        else
        {
            // Keep the detail the current sections hold that the string alone cannot say.
            var roster = structure.KeepingDetailFrom(Sections.ToInstrumentation(_ensembleId));
            // The parsed structure is first merged with a snapshot of the current sections, so
            // detail the string cannot express survives when it is applied back.
            roster.ApplyTo(Sections);
        }

        // Only HasPlayers is announced here; the Instrumentation string is not rebuilt from the
        // new sections.
        PlayersChanged();
    }

    private void UpdateInstrumentationString()
    {
        // The string is rebuilt only with Text Notation, but HasPlayers is announced in both
        // cases.
        if (HasTextNotation)
            Instrumentation = _parsing.BuildInstrumentationString(Sections);

        PlayersChanged();
    }

    private void PlayersChanged() => this.RaisePropertyChanged(nameof(HasPlayers));

    /// <summary>
    ///     The section's file numbers, computed from the editor's current, unsaved sections and settings.
    /// </summary>
    private SectionFileNumbers FileNumbersOf(SectionModel section) => SectionFileNumbering.Of(
        section, Sections, _settings.PlayerBuildSettings, _settings.FileNameGeneration, _settings.GroupNumbering,
        _settings.StartNumber, _translationSource.CurrentCulture, _sectionGroupNumbering);

    public void Dispose()
    {
        // Each section view model is disposed; the shared context and the sections themselves are
        // left alone.
        foreach (SectionViewModel section in SectionViewModels)
            section.Dispose();
    }
}
