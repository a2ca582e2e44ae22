/*
 * Loads, edits and saves each section's print defaults for the settings screen. InitialiseAsync
 * loads papers, section print settings, sections, instruments and memberships, and wraps each
 * setting in a SectionPrintViewModel. It then fills the ensemble list and selects an ensemble, and
 * that setter rebuilds the flat Rows table from the shown sections. The bulk boxes for paper,
 * print type, copies and numbering write straight into the shown sections' models, and
 * RefreshAllNumbered updates the numbering box when a single table changes. Override rows are
 * re-checked for duplicates and for instruments that are gone or outside their section, both
 * feeding validation rules, and SaveData applies every section's overrides, shown or hidden,
 * before saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using rallezo.Domain.Entities;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services.Ensembles;
using rallezo.Services.Ensembles.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;
using rallezo.ViewModels.Printing;

namespace rallezo.ViewModels.Settings.Printer;

[Serializable]
public class PrintDefaultSettingsViewModel : SettingsTabViewModelBase
{
    private readonly IPrintService _printService;
    private readonly ISectionsService _sectionsService;
    private readonly IInstrumentsService _instrumentsService;
    private readonly IEnsembleService _ensembleService;
    private readonly ICurrentEnsemble _currentEnsemble;
    private readonly ISettingsService _settingsService;
    private readonly IFileNamingProfileService _fileNamingProfileService;

    /// Instruments of the Instruments tab, once followed; checked for deleted
    /// instruments and their current section memberships.
    private ObservableCollection<InstrumentModel>? _instrumentsTab;

    /// True if any section has duplicate overrides; a validation error says why.
    private bool _hasDuplicateOverrides;
    private Guid? _currentEnsembleId;

    private EnsembleModel? _selectedEnsemble;
    private PaperModel? _selectedPaperModel;
    private PrintType? _selectedPrintType;
    private CopyNumbersTexts _copyNumbersTexts;
    private decimal? _allCopies;
    private bool _allNumbered;

    /// Why the current overrides can't print, empty when they all can be
    /// matched to their section's instruments. Surfaced as a validation error
    /// like the duplicate check, and held on each row so it shows next to its combo.
    private IReadOnlyList<string> _instrumentProblems = [];

    /// Instrument-of-section memberships read at load, used when the
    /// Instruments tab isn't followed.
    private ILookup<Guid, Guid> _loadedMemberships = Array.Empty<(Guid, Guid)>().ToLookup(m => m.Item1, m => m.Item2);

    /// Re-subscribed on every load, disposed on the next one so reloading
    /// doesn't stack checks.
    private readonly SerialDisposable _overridesFollowed = new SerialDisposable();

    public PrintDefaultSettingsViewModel(ISettingsService settingsService,
        IPrintService printService,
        ISectionsService sectionsService,
        IInstrumentsService instrumentsService,
        IEnsembleService ensembleService,
        ICurrentEnsemble currentEnsemble,
        IFileNamingProfileService fileNamingProfileService,
        TranslationSource translationSource) : base(translationSource, "PrintDefaultSettings", "PrintDefaultSettingsToolTip")
    {
        _icon = "mdi-printer";
        _settingsService = settingsService;
        _printService = printService;
        _sectionsService = sectionsService;
        _instrumentsService = instrumentsService;
        _ensembleService = ensembleService;
        _currentEnsemble = currentEnsemble;
        _fileNamingProfileService = fileNamingProfileService;

        // Selects an ensemble as soon as there is one to select.
        Ensembles.CollectionChanged += (_, _) =>
        {
            // Acts only while nothing is selected, so a reload that refills the list keeps an
            // existing choice; InitialiseAsync resets the selection to null itself before its
            // explicit pick.
            if(_selectedEnsemble == null && Ensembles.Count > 0) SelectedEnsemble = CurrentOrFirstEnsemble();
        };

        // Reports the translated duplicate message for as long as any section has duplicate
        // overrides.
        this.ValidationRule(vm => vm.HasDuplicateOverrides,
            duplicates => !duplicates,
            _ => _translationSource["DuplicatePartOverride"]);

        // Passes when no problem remains; otherwise all problems, each already prefixed with its
        // section name, become one message joined by spaces.
        this.ValidationRule(this.WhenAnyValue(vm => vm.InstrumentProblems),
            problems => problems.Count == 0,
            problems => string.Join(" ", problems));
    }

    public IReadOnlyList<string> InstrumentProblems
    {
        get => _instrumentProblems;
        private set => this.RaiseAndSetIfChanged(ref _instrumentProblems, value);
    }

    /// Follows the Instruments tab's instruments, re-checking the overrides
    /// whenever their memberships change.
    public void FollowInstruments(ObservableCollection<InstrumentModel> instruments)
    {
        _instrumentsTab = instruments;

        // AutoRefresh turns a change of an instrument's Memberships property into a change-set, so
        // membership edits on the Instruments tab re-run the check as well as adds and removals.
        instruments.ToObservableChangeSet()
            .AutoRefresh(i => i.Memberships)
            .Subscribe(_ => RefreshInstrumentProblems());
    }

    /// Each problem is paired with its section, so the message names the row
    /// as well as the instrument.
    private void RefreshInstrumentProblems()
    {
        // Walks every loaded section, hidden ones included, so markers and the validation message
        // stay current after switching ensembles.
        List<string> problems = [];

        foreach (SectionPrintViewModel section in _sectionViewModels)
        {
            foreach (PartPrintOverrideViewModel row in section.Overrides)
            {
                string? problem = InstrumentProblem(section, row.Instrument);

                // Written even when null, which clears a marker left by an earlier check.
                row.InstrumentProblem = problem;

                if (problem is not null) problems.Add($"{section.Name}: {problem}");
            }
        }

        InstrumentProblems = problems;
    }

    /// Null when the pick can stay. An instrument that's gone, or not part of
    /// the section any longer, is reported.
    private string? InstrumentProblem(SectionPrintViewModel row, PrintOverrideInstrumentOption instrument)
    {
        // The Any part option has no Id and is never reported.
        if (instrument.Id is not { } id) return null;

        InstrumentModel? model = _instrumentsTab?.FirstOrDefault(i => i.Id == id);

        // The deleted case applies only once the Instruments tab is followed; before that every id
        // is checked against the memberships read at load.
        if ( _instrumentsTab is not null && model is null)
            return _translationSource.GetStringWithLiteralArguments(
                "PrintOverrideInstrumentDeleted", instrument.Name);

        // Live memberships of the followed instrument win, otherwise the load-time lookup is used;
        // an id missing from that lookup yields an empty sequence, so the instrument counts as
        // outside every section.
        IEnumerable<Guid> sections = model?.Memberships?.Select(m => m.SectionId) ?? _loadedMemberships[id];

        if (!sections.Contains(row.SectionPrintModel.SectionId))
            return _translationSource.GetStringWithLiteralArguments(
                "PrintOverrideInstrumentNotInSection", instrument.Name, row.Name);

        return null;
    }

    /// The shown sections as one flat list in table fashion, each expanded
    /// section followed by its overrides and an add row.
    public ObservableCollection<object> Rows { get; } = new();
    public ObservableCollection<EnsembleModel> Ensembles { get; } = new();

    public bool HasDuplicateOverrides
    {
        get => _hasDuplicateOverrides;
        private set => this.RaiseAndSetIfChanged(ref _hasDuplicateOverrides, value);
    }

    /// <summary>
    /// The setter replaces the collection without raising a change notification.
    /// </summary>
    public ObservableCollection<SectionPrintModel> Sections
    {
        get => _sections;
        set => _sections = value;
    }

    /// <summary>
    /// Computed, so it must be raised by hand after Ensembles is refilled, as InitialiseAsync does.
    /// </summary>
    public bool ShowEnsembleSelector => Ensembles.Count > 1;

    /// The current ensemble, or the first one if it isn't among them.
    private EnsembleModel? CurrentOrFirstEnsemble() =>
        Ensembles.FirstOrDefault(e => e.Id == _currentEnsembleId) ?? Ensembles.FirstOrDefault();

    public EnsembleModel? SelectedEnsemble
    {
        get => _selectedEnsemble;
        set
        {
            // Clearing the combo back to nothing snaps to the current or first ensemble.
            value ??= CurrentOrFirstEnsemble();

            this.RaiseAndSetIfChanged(ref _selectedEnsemble, value);

            // The "All copies" box belongs to the tables on screen, so it
            // starts empty for the ensemble they now are, rather than showing
            // a count taken from a table they can't see.
            _allCopies = null;
            this.RaisePropertyChanged(nameof(AllCopies));

            // Runs even when the value didn't change, so assigning always refreshes the table;
            // with no ensemble selected, sections of every ensemble are shown, disabled ones
            // never.
            RebuildRows();
        }
    }

    /// The tables on screen: the enabled sections of the ensemble selected in the dropdown.
    private IEnumerable<SectionPrintViewModel> ShownSections =>
        _sectionViewModels.Where(s => (_selectedEnsemble == null || s.EnsembleId == _selectedEnsemble.Id)
                                      && !_disabledSectionIds.Contains(s.SectionPrintModel.SectionId));
    public ObservableCollection<PaperModel> PaperModels
    {
        get => _paperModels;
        set => this.RaiseAndSetIfChanged(ref _paperModels, value);
    }

    public PaperModel? SelectedPaperModel
    {
        get => _selectedPaperModel;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedPaperModel, value);

            // A null paper is written through too, clearing each shown section's page size;
            // sections of other ensembles and disabled ones keep theirs.
            foreach (SectionPrintViewModel section in ShownSections)
                section.SectionPrintModel.PrintedPageSize = value;
        }
    }

    public PrintType? SelectedPrintType
    {
        get => _selectedPrintType;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedPrintType, value);

            // A null print type leaves the sections' own types in place, unlike the paper box.
            if (value is { } print)
                foreach (SectionPrintViewModel section in ShownSections)
                    section.SectionPrintModel.SelectedPrintType = print;
        }
    }

    public override async Task InitialiseAsync()
    {
        IEnumerable<PaperModel> papers = await _printService.LoadPapersAsync(false);

        PaperModels.Clear();
        PaperModels.AddRange(papers);

        SectionPrintModel[] sections = (await _printService.LoadSectionPrintSettingsAsync()).ToArray();

        Sections.Clear();
        Sections.AddRange(sections);

        // All sections keyed by id: disabled ones are collected for hiding, and the dictionary
        // later supplies each setting's SectionModel and ensemble.
        Dictionary<Guid, SectionModel> sectionModels = _sectionsService.GetSections(null, true).ToDictionary(s => s.Id);

        _disabledSectionIds.Clear();
        _disabledSectionIds.UnionWith(sectionModels.Values.Where(s => !s.IsEnabled).Select(s => s.Id));
        IEnumerable<InstrumentModel> instruments = await _instrumentsService.LoadInstrumentsAsync(null);
        InstrumentModel[] instrumentModels = instruments.ToArray();
        // Also stored in _loadedMemberships, so InstrumentProblem has memberships before the
        // Instruments tab is followed.
        ILookup<Guid, Guid> memberships = _loadedMemberships = await _instrumentsService.GetSectionIdsByInstrumentIdAsync();
        CultureInfo culture = _translationSource.CurrentCulture;
        // One shared Any option with no instrument id heads every section's list.
        PrintOverrideInstrumentOption any = new(null, _translationSource["AnyPart"], true);
        InstrumentAbbreviationModel[] abbreviations = _instrumentsService.GetAbbreviations().ToArray();
        PartDesignationPatterns designationPatterns = new(_translationSource.GetStringWithLiteralArguments);

        // The build settings are an ensemble's, so each section gets its parts
        // as its own ensemble names them.
        Dictionary<Guid, PlayerBuildSettings> buildSettingsByEnsemble = new();

        // One naming profile fetch per distinct ensemble rather than per section; every ensemble
        // owning a section gets an entry, so the lookup by sectionModel.EnsembleId below always
        // finds one.
        foreach (Guid ensembleId in sectionModels.Values.Select(s => s.EnsembleId).Distinct())
        {
            FileNamingProfileModel profile = await _fileNamingProfileService.GetForEnsembleAsync(ensembleId);

            buildSettingsByEnsemble[ensembleId] = new PlayerBuildSettings(
                profile.DoublingText,
                profile.InstrumentAndNumberSeparator,
                profile.UseRomanPartNumbers,
                profile.OverdubAbbreviation,
                abbreviations,
                designationPatterns);
        }

        _copyNumbersTexts = CopyNumbersTexts.For(_translationSource);

        // On a reload the old section view models are disposed and dropped before new ones are
        // built, and the duplicate flag is reset since the old rows no longer count.
        DisposeRows();
        _sectionViewModels.Clear();
        HasDuplicateOverrides = false;

        foreach (SectionPrintModel section in sections)
        {
            // OfType drops the null ids of Any overrides.
            ICollection<Guid> overrideInstrumentIds = section.PartOverrides
                .Select(o => o.InstrumentId).OfType<Guid>().ToHashSet();

            // Example: members Viola and Cello plus an override on former member Flute give Any,
            // Cello, Viola, Flute, with Flute flagged false.
            PrintOverrideInstrumentOption[] overrideInstruments = instrumentModels
                // The section's own instruments first, then those overridden
                // here that are no longer part of it.
                .Where(i => memberships[i.Id].Contains(section.SectionId))
                .Select(i => new PrintOverrideInstrumentOption(i.Id, i.GetName(culture).Name, true))
                .OrderBy(o => o.Name)
                .Prepend(any)
                .Concat(instrumentModels
                    .Where(i => overrideInstrumentIds.Contains(i.Id)
                                && !memberships[i.Id].Contains(section.SectionId))
                    .Select(i => new PrintOverrideInstrumentOption(i.Id, i.GetName(culture).Name, false))
                    .OrderBy(o => o.Name))
                .ToArray();

            SectionModel? sectionModel = sectionModels.GetValueOrDefault(section.SectionId);

            SectionPrintViewModel sectionRow = new(_translationSource, section, sectionModel, overrideInstruments,
                new Action(RebuildRows), section.OwnInstrumentId)
            {
                CopyNumbersTexts = _copyNumbersTexts
            };

            // WhenAnyValue fires at once and on each change; the flag is recomputed over all
            // sections, so clearing one section's duplicates doesn't hide another's.
            sectionRow.WhenAnyValue(r => r.HasDuplicates).Subscribe(_ =>
                HasDuplicateOverrides = sectionRow.HasDuplicates || _sectionViewModels.Any(s => s.HasDuplicates));

            // A single table's numbering toggle updates the All numbered box.
            section.WhenAnyValue(s => s.AddNumbering).Subscribe(_ => RefreshAllNumbered());

            // Settings without a matching SectionModel get no part name preview.
            if (sectionModel is not null)
            {
                PlayerBuildSettings buildSettings = buildSettingsByEnsemble[sectionModel.EnsembleId];

                sectionRow.PartName = player => PartName(sectionModel, player, buildSettings);
            }

            // Set for rows that exist now; rows added later get it in RebuildRows.
            foreach (PartPrintOverrideViewModel row in sectionRow.Overrides)
                row.PaperLookup = PaperFor;

            _sectionViewModels.Add(sectionRow);
        }

        // One subscription per section, re-checking whenever an override's
        // instrument changes.
        _overridesFollowed.Disposable = new CompositeDisposable(_sectionViewModels.Select(row =>
            row.Overrides.ToObservableChangeSet()
                .AutoRefresh(o => o.Instrument)
                .Subscribe(_ => RefreshInstrumentProblems())));

        // An explicit check covers the freshly loaded state even when there are no sections and so
        // no subscription to fire.
        RefreshInstrumentProblems();

        IReadOnlyList<EnsembleModel> ensembles = await _ensembleService.GetEnsemblesAsync();

        Ensembles.Clear();
        Ensembles.AddRange(ensembles);
        this.RaisePropertyChanged(nameof(ShowEnsembleSelector));

        // Stored so CurrentOrFirstEnsemble can fall back to the current ensemble whenever the
        // combo is cleared later.
        Guid currentId = await _currentEnsemble.GetIdAsync();

        _currentEnsembleId = currentId;

        // Cleared directly so the assignment below raises a change even if the same ensemble was
        // selected before the reload.
        _selectedEnsemble = null;

        SelectedEnsemble = Ensembles.FirstOrDefault(e => e.Id == currentId) ?? Ensembles.FirstOrDefault();
    }

    /// <summary>
    /// Null when the id isn't among the loaded papers.
    /// </summary>
    private PaperModel? PaperFor(Guid id) => PaperModels.FirstOrDefault(p => p.Id == id);

    public decimal? AllCopies
    {
        get => _allCopies;
        set
        {
            this.RaiseAndSetIfChanged(ref _allCopies, value);

            // Only positive counts are applied, truncated to int, so 3.9 becomes 3; null or zero
            // leaves the sections unchanged.
            if (value is > 0)
                foreach (SectionPrintViewModel section in ShownSections)
                    section.SectionPrintModel.NumCopies = (int)value;
        }
    }

    public bool AllNumbered
    {
        get => _allNumbered;
        set
        {
            this.RaiseAndSetIfChanged(ref _allNumbered, value);

            // Applied to shown sections only; each section's AddNumbering change then runs
            // RefreshAllNumbered, which finds them all matching and leaves the box as set.
            foreach (SectionPrintViewModel section in ShownSections)
                section.SectionPrintModel.AddNumbering = value;
        }
    }

    /// Copy numbers for every table on screen.
    public SetAllSectionsCopyNumbersViewModel SetAllCopyNumbers() =>
        new(ShownSections.ToList(), _copyNumbersTexts, _translationSource);

    /// The part name a section's print shows for a player, previewed with the
    /// ensemble's build settings. The section counts at least two players.
    private string? PartName(SectionModel section, PlayerSpec player, PlayerBuildSettings settings)
    {
        // The player count is the highest part number among the player's instruments, at least
        // two: parts 1 and 3 give 3, and no numbered parts give max(2, 1) = 2.
        int players = Math.Max(2, player.Instruments.Select(i => i.PartNumber)
            .OfType<int>().DefaultIfEmpty(1).Max());

        // Overwrites the SectionModel's players and count on each call, so the preview sees only
        // this one player.
        section.Players = [player];
        section.NumberOfPlayersInSection = players;

        // Null when the preview yields no entry.
        return PlayerBuilder.PreviewSection(section, settings, _translationSource.CurrentCulture).FirstOrDefault()?.PartInstruments;
    }

    /// Kept on the All numbered box so a single table's toggle moves it as well.
    private void RefreshAllNumbered()
    {
        List<SectionPrintViewModel> shown = ShownSections.ToList();

        // No shown sections leaves the box unchecked.
        bool all = shown.Count > 0 && shown.All(s => s.SectionPrintModel.AddNumbering);

        // Sets the field and raises directly instead of using the setter, which would write the
        // value back into every shown section.
        if (all != _allNumbered)
        {
            _allNumbered = all;

            this.RaisePropertyChanged(nameof(AllNumbered));
        }
    }

    private void RebuildRows()
    {
        // Recomputed first because the shown sections change with the selected ensemble.
        RefreshAllNumbered();

        Rows.Clear();

        // Banded per section rather than per row, an expanded section's rows
        // and its add row all stay banded together.
        bool striped = false;

        // Example: three shown sections get stripes off, on, off, and an expanded section's
        // override and add rows share its band.
        foreach (SectionPrintViewModel section in ShownSections)
        {
            section.IsStriped = striped;
            striped = !striped;

            Rows.Add(section);

            // A collapsed section contributes only its own row.
            if (!section.IsExpanded) continue;

            foreach (PartPrintOverrideViewModel row in section.Overrides)
            {
                // Covers override rows added after load, which didn't get the lookup in
                // InitialiseAsync.
                row.PaperLookup ??= PaperFor;

                Rows.Add(row);
            }

            // A new add row is created on every rebuild.
            Rows.Add(new AddPartPrintOverrideRow(section));
        }
    }

    public override async Task SaveData()
    {
        // All sections, hidden ones too, so edits made while another ensemble was selected are
        // saved.
        foreach (SectionPrintViewModel section in _sectionViewModels)
            section.ApplyOverrides();

        // Sections holds the same SectionPrintModel objects the section view models edit, so their
        // changes are what gets saved.
        await _printService.SaveSectionPrintSettingsAsync(Sections);
    }

    private void DisposeRows()
    {
        foreach (SectionPrintViewModel section in _sectionViewModels)
            section.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        // Only the section view models are disposed here; the base handles the rest.
        if (disposing) DisposeRows();

        base.Dispose(disposing);
    }

    private ObservableCollection<SectionPrintModel> _sections = new();

    /// One view model per loaded section print setting.
    private readonly List<SectionPrintViewModel> _sectionViewModels = new();

    /// Disabled sections, which are not shown.
    private readonly HashSet<Guid> _disabledSectionIds = new();

    private ObservableCollection<PaperModel> _paperModels = new();
}
