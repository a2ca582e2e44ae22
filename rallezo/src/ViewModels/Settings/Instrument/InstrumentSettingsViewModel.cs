/*
 * Filters, sorts and displays the instrument library for a settings tab. InitialiseAsync loads
 * instruments into Instruments, which feeds a DynamicData pipeline built in the constructor. The
 * pipeline keys items by Id, filters them with Matches against the four current filter values,
 * wraps each in an InstrumentViewModel, sorts with InstrumentComparer and binds the result to
 * InstrumentViewModels. The ensemble, section and family filter lists each keep fixed leading
 * entries ("all", plus "none" for sections), rebuild the rest from ensembles, sections or the
 * families present, and restore the previous selection by id. Until UseEnsembles supplies the
 * ensembles and section source, only the fixed filter entries exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using rallezo.Infrastructure.Extensions;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Settings.Ensemble;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Instrument;

public class InstrumentSettingsViewModel : SettingsTabViewModelBase
{
    private readonly IInstrumentsService _instrumentsService;
    /// <summary>
    /// Subscription to the row pipeline built in the constructor; disposed in Dispose.
    /// </summary>
    private readonly IDisposable _rowsListed;

    /// <summary>
    /// Assigned by SortAndBind in the constructor, so it is never read as null after construction.
    /// </summary>
    private ReadOnlyObservableCollection<InstrumentViewModel> _instrumentViewModels = null!;
    public ReadOnlyObservableCollection<InstrumentViewModel> InstrumentViewModels => _instrumentViewModels;

    /// <summary>
    /// True only when instruments exist but the filters exclude all of them, so an empty library is
    /// not reported as "no matches". Both collections' change handlers raise it.
    /// </summary>
    public bool HasNoMatches => Instruments.Count > 0 && InstrumentViewModels.Count == 0;

    private ObservableCollection<InstrumentModel> _instruments = [];
    public ObservableCollection<InstrumentModel> Instruments => _instruments;

    private ObservableCollection<EnsembleViewModel> _ensembles = [];
    private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _ensemblesChanged;
    /// <summary>
    /// Resolves a membership's SectionId to its SectionModel; the null-conditional calls below
    /// return nothing while it is unset.
    /// </summary>
    private SectionSettingsViewModel _sections = null!;

    public ObservableCollection<EnsembleFilterViewModel> EnsembleFilters { get; } = [];

    /// <summary>
    /// Fixed first entry of EnsembleFilters with no ensemble; selecting it turns off the ensemble
    /// test in Matches.
    /// </summary>
    private readonly EnsembleFilterViewModel _allInstruments;
    private EnsembleFilterViewModel _selectedFilter;

    public EnsembleFilterViewModel SelectedFilter
    {
        get => _selectedFilter;
        // A null from the view falls back to the "all" entry instead of being stored (see
        // SetSelection).
        set => SetSelection(ref _selectedFilter, value, _allInstruments);
    }

    public ObservableCollection<SectionFilterViewModel> SectionFilters { get; } = [];

    private readonly SectionFilterViewModel _allSections;
    private SectionFilterViewModel _selectedSectionFilter;

    public SectionFilterViewModel SelectedSectionFilter
    {
        get => _selectedSectionFilter;
        set => SetSelection(ref _selectedSectionFilter, value, _allSections);
    }

    public ObservableCollection<FamilyFilterViewModel> FamilyFilters { get; } = [];

    private readonly FamilyFilterViewModel _allFamilies;
    private FamilyFilterViewModel _selectedFamilyFilter;

    public FamilyFilterViewModel SelectedFamilyFilter
    {
        get => _selectedFamilyFilter;
        set => SetSelection(ref _selectedFamilyFilter, value, _allFamilies);
    }

    private string _searchText = "";

    public string SearchText
    {
        get => _searchText;
        // A null from a binding is stored as an empty string, so Matches never receives a null
        // search.
        set => this.RaiseAndSetIfChanged(ref _searchText, value ?? "");
    }

    private InstrumentSortColumn _sortColumn;

    public InstrumentSortColumn SortColumn
    {
        get => _sortColumn;
        private set
        {
            this.RaiseAndSetIfChanged(ref _sortColumn, value);
            // Every icon depends on both column and direction, so all five are re-raised when
            // either changes.
            RaiseSortIcons();
        }
    }

    private bool _sortDescending;

    public bool SortDescending
    {
        get => _sortDescending;
        private set
        {
            this.RaiseAndSetIfChanged(ref _sortDescending, value);
            RaiseSortIcons();
        }
    }

    public string NameSortIcon => SortIcon(InstrumentSortColumn.Name);
    public string EnsemblesSortIcon => SortIcon(InstrumentSortColumn.Ensembles);
    public string SectionsSortIcon => SortIcon(InstrumentSortColumn.Sections);
    public string FamilySortIcon => SortIcon(InstrumentSortColumn.Family);
    public string AbbreviationSortIcon => SortIcon(InstrumentSortColumn.Abbreviation);

    private string SortIcon(InstrumentSortColumn column)
    {
        // Only the active column shows an icon. For example, when sorting by Family descending,
        // FamilySortIcon is "mdi-arrow-up" and the other four are "".
        return column != SortColumn ? "" : SortDescending ? "mdi-arrow-up" : "mdi-arrow-down";
    }

    private void RaiseSortIcons()
    {
        this.RaisePropertyChanged(nameof(NameSortIcon));
        this.RaisePropertyChanged(nameof(EnsemblesSortIcon));
        this.RaisePropertyChanged(nameof(SectionsSortIcon));
        this.RaisePropertyChanged(nameof(FamilySortIcon));
        this.RaisePropertyChanged(nameof(AbbreviationSortIcon));
    }

    public ReactiveCommand<InstrumentSortColumn, Unit> SortCommand { get; }

    private void SortBy(InstrumentSortColumn column)
    {
        // Clicking the active column toggles the direction, and clicking another column starts
        // ascending. From Name ascending, clicking Name gives descending, and clicking Family
        // gives Family ascending. SortColumn must still hold the old column here, so these two
        // lines must stay in this order.
        SortDescending = column == SortColumn && !SortDescending;
        SortColumn = column;
    }

    public ReactiveCommand<Unit, Unit> ClearFiltersCommand { get; }

    private void ClearFilters()
    {
        // Returns to the state the constructor sets up; each assignment re-runs the filter or sort
        // pipeline.
        SearchText = "";
        SelectedFilter = _allInstruments;
        SelectedSectionFilter = _allSections;
        SelectedFamilyFilter = _allFamilies;
        SortDescending = false;
        SortColumn = InstrumentSortColumn.Name;
    }

    public void UseEnsembles(ObservableCollection<EnsembleViewModel> ensembles, SectionSettingsViewModel sections)
    {
        _ensembles.CollectionChanged -= _ensemblesChanged;
        _ensembles = ensembles;
        _sections = sections;

        // Each add, remove or replace of ensembles rebuilds the ensemble filters and, through
        // them, the section filters.
        ensembles.CollectionChanged += _ensemblesChanged = (_, _) => RefreshFilters();
    }

    public override async Task InitialiseAsync()
    {
        // The filters are built and reset to "all" before loading, so loaded rows are first
        // matched against every ensemble.
        RefreshFilters();
        SelectedFilter = _allInstruments;
        var instruments = await _instrumentsService.LoadInstrumentsAsync();
        var imported = instruments.ToObservableCollection();
        // Clearing and adding raise Instruments' change events, which feed the row pipeline and
        // rebuild the family filters.
        Instruments.Clear();
        Instruments.AddRange(imported);
        RefreshSectionFilters();
    }

    public override async Task SaveData()
    {
        await _instrumentsService.SaveInstrumentsAsync(Instruments);
    }

    public ReactiveCommand<InstrumentModel, Unit> RemoveInstrumentCommand { get; set; }

    /// <summary>
    /// The pipeline drops the row and disposes its view model, and the family filters are rebuilt.
    /// The removal is persisted only by SaveData.
    /// </summary>
    public void RemoveInstrument(InstrumentModel instrument)
    {
        Instruments.Remove(instrument);
    }

    /// <summary>
    /// Returns the first of the instrument's sections that belongs to the ensemble. It returns null
    /// when no section does, when Memberships is null or when _sections is unset. Unresolvable
    /// sections come back as null and fail the EnsembleId test.
    /// </summary>
    public SectionModel? SectionIn(InstrumentModel instrument, Guid ensembleId)
    {
        return (instrument.Memberships ?? [])
            .Select(m => _sections?.FindSection(m.SectionId))
            .FirstOrDefault(s => s?.EnsembleId == ensembleId);
    }

    /// <summary>
    /// Pairs each ensemble, in _ensembles order, with each of the instrument's sections in it. Only
    /// the selected ensemble is used when one is picked. The comparer uses the first pair as its
    /// Ensembles and Sections sort key.
    /// </summary>
    public IReadOnlyList<(EnsembleViewModel Ensemble, SectionModel Section)> MembershipsToShow(
        InstrumentModel instrument)
    {
        // OfType drops memberships whose section cannot be resolved.
        var sections = (instrument.Memberships ?? [])
            .Select(m => _sections?.FindSection(m.SectionId))
            .OfType<SectionModel>()
            .ToList();

        return _ensembles
            .Where(e => SelectedFilter?.Ensemble is not { } picked || picked.Id == e.Id)
            .SelectMany(e => sections
                .Where(s => s.EnsembleId == e.Id)
                .Select(s => (e, s)))
            .ToList();
    }

    /// <summary>
    /// Runs the ensemble, none, section, family and search tests in that order; the first failing
    /// test returns false.
    /// </summary>
    private bool Matches(
        InstrumentModel instrument,
        EnsembleFilterViewModel? ensemble,
        SectionFilterViewModel? section,
        FamilyFilterViewModel? family,
        string search)
    {
        // A picked ensemble requires at least one membership in one of that ensemble's sections.
        if (ensemble?.Ensemble is { } e && SectionIn(instrument, e.Id) == null)
        {
            return false;
        }

        // The "none" section entry keeps only instruments without memberships, and a null list
        // counts as empty.
        if (section is { IsNone: true } && (instrument.Memberships?.Count ?? 0) > 0)
        {
            return false;
        }

        // A specific section keeps instruments with a membership in exactly that section.
        if (section?.SectionId is { } sectionId &&
            !(instrument.Memberships ?? []).Any(m => m.SectionId == sectionId))
        {
            return false;
        }

        if (family?.FamilyId is { } familyId && instrument.Family?.Id != familyId)
        {
            return false;
        }

        // The key is matched as a substring of every name and abbreviation entry, not only those
        // of the current culture. An empty key matches everything. For example, " Cor " becomes
        // "cor" and matches the abbreviation "Cor.".
        var key = SearchKey(search);

        return key.Length == 0 ||
               instrument.Names.Any(n => SearchKey(n.Name).Contains(key, StringComparison.Ordinal)) ||
               instrument.Abbreviations.Any(a => SearchKey(a.Name).Contains(key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds an accent- and case-insensitive key. Trimmed text is decomposed to FormD so accents
    /// become separate nonspacing marks, those marks are dropped, the rest is lowercased
    /// invariantly and recomposed. For example, "  Flûte " becomes "flute", and null or whitespace
    /// becomes "".
    /// </summary>
    public static string SearchKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var stripped = new System.Text.StringBuilder();
        foreach (var c in text.Trim().Normalize(System.Text.NormalizationForm.FormD))
        {
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                stripped.Append(char.ToLowerInvariant(c));
            }
        }

        return stripped.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    private void RefreshFilters()
    {
        // Remembers the selected ensemble's id so the selection survives the rebuild while that
        // ensemble still exists; otherwise it falls back to "all".
        var selectedId = SelectedFilter?.Ensemble?.Id;

        // Keeps the leading "all" entry and replaces the rest with one entry per ensemble.
        ReplaceAfter(EnsembleFilters, keep: 1, _ensembles
            .Select(e => new EnsembleFilterViewModel(e, _translationSource)));

        SelectedFilter = EnsembleFilters.FirstOrDefault(f => f.Ensemble?.Id == selectedId) ?? _allInstruments;

        // Section options depend on the ensembles, so they are rebuilt as well.
        RefreshSectionFilters();
    }

    private void RefreshSectionFilters()
    {
        var selected = SelectedSectionFilter;
        var picked = SelectedFilter?.Ensemble;
        // A picked ensemble offers only its own sections; otherwise the sections of all ensembles
        // are offered.
        var source = picked != null ? new List<EnsembleViewModel> { picked } : _ensembles.ToList();
        var culture = _translationSource.CurrentCulture;

        // Keeps the "all" and "none" entries and appends each ensemble's sections by
        // SectionDisplayIndex. With no ensemble picked, each label gets the ensemble name in
        // parentheses, such as "Trumpets (Brass)", so same-named sections of different ensembles
        // can be told apart.
        ReplaceAfter(SectionFilters, keep: 2, source
            .SelectMany(e => (_sections?.SectionsOf(e.Id) ?? [])
                .OrderBy(s => s.SectionDisplayIndex)
                .Select(s => new SectionFilterViewModel(
                    picked != null
                        ? SectionLabel.Of(s, culture, _translationSource)
                        : SectionLabel.Of(s.GetName(culture).Name + " (" + e.Name + ")", s.IsEnabled,
                            _translationSource),
                    s.Id,
                    IsNone: false))));

        // The rebuilt entries are new objects, so the old selection is found again by SectionId
        // and IsNone, which also matches the kept "none" entry. The fallback is "all".
        SelectedSectionFilter = SectionFilters.FirstOrDefault(f =>
            f.SectionId == selected?.SectionId && f.IsNone == selected?.IsNone) ?? _allSections;
    }

    private void RefreshFamilyFilters()
    {
        var selectedId = SelectedFamilyFilter?.FamilyId;
        var culture = _translationSource.CurrentCulture;

        // Creates one entry per distinct family id among the instruments, labelled with the
        // family's plural name and sorted case-insensitively in the current culture. Instruments
        // without a family add no entry.
        ReplaceAfter(FamilyFilters, keep: 1, Instruments.Select(i => i.Family)
            .Where(f => f is not null)
            .DistinctBy(f => f!.Id)
            .Select(f => new FamilyFilterViewModel(f!.GetPluralName(culture).Name, f.Id))
            .OrderBy(f => f.Name, StringComparer.Create(culture, ignoreCase: true)));

        SelectedFamilyFilter = FamilyFilters.FirstOrDefault(f => f.FamilyId == selectedId) ?? _allFamilies;
    }

    /// <summary>
    /// Removes entries from the end until keep remain, appends the new items and only then disposes
    /// removed items that are IDisposable. The leading entries stay the same objects, so
    /// _allInstruments and the other fixed entries remain valid. For example, with keep 2 and five
    /// entries, the last three are removed.
    /// </summary>
    private static void ReplaceAfter<T>(ObservableCollection<T> list, int keep, IEnumerable<T> items)
    {
        var old = list.Skip(keep).ToList();
        while (list.Count > keep)
        {
            list.RemoveAt(list.Count - 1);
        }

        foreach (var item in items.ToList())
        {
            list.Add(item);
        }

        foreach (var disposable in old.OfType<IDisposable>())
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// A null value resets the field to the fallback and always raises a notification, even when
    /// the field already held the fallback, so a view that set null is told to show the fallback
    /// again. Other values go through RaiseAndSetIfChanged.
    /// </summary>
    private void SetSelection<T>(ref T field, T? value, T fallback, [CallerMemberName] string propertyName = "")
        where T : class
    {
        if (value is null)
        {
            field = fallback;
            this.RaisePropertyChanged(propertyName);
            return;
        }

        this.RaiseAndSetIfChanged(ref field, value, propertyName);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Ends the row pipeline; its DisposeMany step then disposes the row view models.
            _rowsListed.Dispose();
            _ensembles.CollectionChanged -= _ensemblesChanged;
            foreach (var filter in EnsembleFilters)
            {
                filter.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    public InstrumentSettingsViewModel(
        IInstrumentsService instrumentsService,
        TranslationSource translationSource)
        : base(translationSource, "InstrumentSettings", "InstrumentSettingsToolTip")
    {
        _icon = "ins-violin";
        _instrumentsService = instrumentsService;
        RemoveInstrumentCommand = ReactiveCommand.Create<InstrumentModel>(RemoveInstrument);
        SortCommand = ReactiveCommand.Create<InstrumentSortColumn>(SortBy);
        ClearFiltersCommand = ReactiveCommand.Create(ClearFilters);

        // Fixed entries are created here and written to the backing fields directly, before any
        // subscription exists.
        _allInstruments = new EnsembleFilterViewModel(null, _translationSource);
        EnsembleFilters.Add(_allInstruments);
        _selectedFilter = _allInstruments;

        _allSections = SectionFilterViewModel.All(_translationSource);
        SectionFilters.Add(_allSections);
        SectionFilters.Add(SectionFilterViewModel.None(_translationSource));
        _selectedSectionFilter = _allSections;

        _allFamilies = FamilyFilterViewModel.All(_translationSource);
        FamilyFilters.Add(_allFamilies);
        _selectedFamilyFilter = _allFamilies;

        // Each change of one of these four values produces a new predicate, and every instrument
        // is re-evaluated.
        var filter = this.WhenAnyValue(
            vm => vm.SelectedFilter,
            vm => vm.SelectedSectionFilter,
            vm => vm.SelectedFamilyFilter,
            vm => vm.SearchText,
            (ensemble, section, family, search) => (ensemble, section, family, search));
        // Each sort change builds a new comparer for that column, direction and culture. The
        // selected ensemble is included because the Ensembles and Sections keys come from
        // MembershipsToShow.
        IComparer<InstrumentViewModel> comparer(
            (InstrumentSortColumn Column, bool Descending, EnsembleFilterViewModel? Ensemble, CultureInfo Culture) s) =>
            new InstrumentComparer(this, s.Column, s.Descending, s.Culture);

        var sortChanged = this.WhenAnyValue(
            vm => vm.SortColumn,
            vm => vm.SortDescending,
            vm => vm.SelectedFilter,
            vm => vm._translationSource.CurrentCulture,
            (column, descending, ensemble, culture) => (column, descending, ensemble, culture));

        // AutoRefresh re-filters and re-sorts a single instrument when one of these properties
        // raises a change. Transform creates one row per matching instrument, and DisposeMany
        // disposes a row when it leaves.
        _rowsListed = Instruments
            .ToObservableChangeSet(i => i.Id)
            .AutoRefresh(i => i.Memberships)
            .AutoRefresh(i => i.Names)
            .AutoRefresh(i => i.Abbreviations)
            .AutoRefresh(i => i.Family)
            .Filter(filter.Select<(
                EnsembleFilterViewModel? Ensemble,
                SectionFilterViewModel? Section,
                FamilyFilterViewModel? Family,
                string Search), Func<InstrumentModel, bool>>(f =>
                i => Matches(i, f.Ensemble, f.Section, f.Family, f.Search)))
            .Transform(i => new InstrumentViewModel(i, this, _translationSource))
            .DisposeMany()
            .SortAndBind(out _instrumentViewModels, sortChanged.Select(comparer))
            .Subscribe();

        ((System.Collections.Specialized.INotifyCollectionChanged)_instrumentViewModels).CollectionChanged +=
            (_, _) => this.RaisePropertyChanged(nameof(HasNoMatches));

        // WhenAnyValue emits the current value on subscription, so this runs once at construction.
        // Each later ensemble change resets the section selection to "all" before rebuilding, so a
        // section of the previous ensemble is not kept.
        this.WhenAnyValue(vm => vm.SelectedFilter)
            .DistinctUntilChanged()
            .Subscribe(_ =>
            {
                SelectedSectionFilter = _allSections;
                RefreshSectionFilters();
            });

        // Family options come from the instruments, so any change to the list rebuilds them and
        // re-evaluates HasNoMatches.
        Instruments.CollectionChanged += (_, _) =>
        {
            RefreshFamilyFilters();
            this.RaisePropertyChanged(nameof(HasNoMatches));
        };
    }

    /// <summary>
    /// Compares rows by the chosen column using the culture's case-insensitive string order, with a
    /// missing key treated as "".
    /// </summary>
    private sealed class InstrumentComparer(
        InstrumentSettingsViewModel table,
        InstrumentSortColumn column,
        bool descending,
        CultureInfo culture) : IComparer<InstrumentViewModel>
    {
        private readonly StringComparer _text = StringComparer.Create(culture, ignoreCase: true);

        public int Compare(InstrumentViewModel? x, InstrumentViewModel? y)
        {
            if (x is null || y is null)
            {
                // A null sorts before any row, and two nulls are equal.
                return x is null ? (y is null ? 0 : -1) : 1;
            }

            var compare = _text.Compare(Key(x.InstrumentModel, column), Key(y.InstrumentModel, column));
            // Ties on any other column are broken by name. Direction is applied afterwards, so the
            // tie-break is reversed too.
            if (compare == 0 && column != InstrumentSortColumn.Name)
            {
                compare = _text.Compare(Key(x.InstrumentModel, InstrumentSortColumn.Name),
                    Key(y.InstrumentModel, InstrumentSortColumn.Name));
            }

            return descending ? -compare : compare;
        }

        /// <summary>
        /// An empty Memberships list gives the translated "NotInAnySection" label as the Sections
        /// key. A null list goes through MembershipsToShow, finds no pair and gives "".
        /// </summary>
        private string Key(InstrumentModel instrument, InstrumentSortColumn by)
        {
            return by switch
            {
                InstrumentSortColumn.Abbreviation => instrument.GetAbbreviation(culture)?.Name,
                InstrumentSortColumn.Family => instrument.Family?.GetPluralName(culture)?.Name,
                InstrumentSortColumn.Ensembles => table.MembershipsToShow(instrument)
                    .Select(m => m.Ensemble.Name)
                    .FirstOrDefault(),
                InstrumentSortColumn.Sections => instrument.Memberships?.Count == 0
                    ? table._translationSource["NotInAnySection"]
                    : table.MembershipsToShow(instrument)
                        .Select(m => m.Section.GetName(culture).Name)
                        .FirstOrDefault(),
                _ => instrument.GetName(culture)?.Name
            } ?? "";
        }
    }
}
