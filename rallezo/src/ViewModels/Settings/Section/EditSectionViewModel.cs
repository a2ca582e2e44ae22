/*
 * Backs the screen that edits or creates one ensemble section. Edit or Create loads the section's
 * fields, family list, names, abbreviations and assigned instruments into observable state, and OK
 * builds a new SectionModel from that state. UseInstruments must supply the instrument library
 * before Edit or Create, because LoadSectionInstruments reads it to find the section's members and
 * the search draws its matches from it. Names and abbreviations each live in one collection, which
 * DynamicData filters into English and current-language views, and validation rules on those
 * collections gate the OK command. Instrument edits stay in SectionInstruments until
 * ApplyInstrumentsTo writes them into the instruments' memberships.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Settings.Instrument;
using Projektanker.Icons.Avalonia;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace rallezo.ViewModels.Settings.Section;

public class EditSectionViewModel : NavigationViewModelBase
{
    private readonly ISectionsService _sectionsService;
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Language subscription made by FollowLanguage. It is kept so that a later Edit or Create, or
    /// Dispose, can end it and subscriptions don't pile up.
    /// </summary>
    private IDisposable _following;
    /// <summary>
    /// Last culture pushed by FollowLanguage. The current-language name and abbreviation filters
    /// and the remove commands key on its two-letter language name.
    /// </summary>
    private System.Globalization.CultureInfo _culture;
    private SectionRole _role;
    private bool _isEnabled = true;
    private Guid _id;
    private int _displayIndex;
    private int _sectionWithinOrchestraIndex;
    private string _englishCardTitle = "";
    private string _currentCultureCardTitle = "";
    private FamilyViewModel _family;
    private ReadOnlyObservableCollection<FamilyViewModel> _familyViewModels;
    private ObservableCollection<FamilyModel> _families = [];
    private ReadOnlyObservableCollection<StringObjectViewModel> _englishNames;
    private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureNames;
    private ObservableCollection<StringObjectViewModel> _names = [];
    private ReadOnlyObservableCollection<StringObjectViewModel> _englishAbbreviations;
    private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureAbbreviations;
    private ObservableCollection<StringObjectViewModel> _abbreviations = [];

    // The full instrument library, used to populate and search the instrument list.
    private IReadOnlyList<InstrumentModel> _library = Array.Empty<InstrumentModel>();
    /// <summary>
    /// Looks up a section by id for OtherSectionInEnsemble. The default answers null, so until
    /// UseInstruments supplies a lookup, no instrument is reported as belonging to another section.
    /// </summary>
    private Func<Guid, SectionModel> _findSection = _ => null;

    // The instruments the section held when editing started.
    private HashSet<Guid> _originalInstrumentIds = [];

    public TranslationSource TranslationSource => _translationSource;

    public EditSectionViewModel(ISectionsService sectionsService, TranslationSource translationSource)
    {
        _sectionsService = sectionsService;
        _translationSource = translationSource;
        _culture = translationSource.CurrentCulture;

        AddNameCommand = ReactiveCommand.Create<string>(AddName);
        // Removal is allowed only while more than one English name exists, so one always remains
        // and RemoveName can always find a fallback default. Watching Names.Count as well as Names
        // makes the check rerun on every add or remove.
        RemoveEnglishNameCommand = ReactiveCommand.Create<Guid>(RemoveEnglishName, this.WhenAnyValue(vm => vm.Names, vm => vm.Names.Count)
            .Select(items => items.Property1.Count(n => n.Culture == "en") > 1));
        // Same guard for the current language. With names en, en, de and culture de, this is
        // false, so the only German name can't be removed.
        RemoveCurrentCultureNameCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureName, this.WhenAnyValue(vm => vm.Names, vm => vm.Names.Count, vm => vm.Culture)
            .Select(items => items.Property1.Count(n => n.Culture == items.Property3.TwoLetterISOLanguageName) > 1));

        AddAbbreviationCommand = ReactiveCommand.Create<string>(AddAbbreviation);
        RemoveEnglishAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveEnglishAbbreviation, this.WhenAnyValue(vm => vm.Abbreviations, vm => vm.Abbreviations.Count)
            .Select(items => items.Property1.Count(n => n.Culture == "en") > 1));
        RemoveCurrentCultureAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureAbbreviation, this.WhenAnyValue(vm => vm.Abbreviations, vm => vm.Abbreviations.Count, vm => vm.Culture)
            .Select(items => items.Property1.Count(n => n.Culture == items.Property3.TwoLetterISOLanguageName) > 1));

        AddInstrumentCommand = ReactiveCommand.Create<SectionInstrumentViewModel>(AddInstrument);
        RemoveInstrumentCommand = ReactiveCommand.Create<SectionInstrumentViewModel>(RemoveInstrument);

        // IsValid emits true only while every ValidationRule registered below passes, so OK stays
        // disabled while any name or abbreviation is blank or missing.
        OKCommand = ReactiveCommand.Create(OK, this.IsValid());
        CancelCommand = ReactiveCommand.Create(Cancel);

        // Ties the InvalidName message to Names. It is shown whenever AreNamesValid last emitted
        // false.
        this.ValidationRule(vm => vm.Names,
            AreNamesValid,
            valid => valid,
            valid => _translationSource["InvalidName"]);
        this.ValidationRule(vm => vm.Abbreviations,
            AreAbbreviationsValid,
            valid => valid,
            valid => _translationSource["InvalidAbbreviations"]);

        // Live English-only view of Names. Since Names is never replaced, one subscription for the
        // object's life is enough.
        Names.ToObservableChangeSet()
            .Filter(n => n.Culture == "en")
            .Bind(out _englishNames)
            .Subscribe();
        // Rebuilds the filter only when the two-letter language changes. Moving from en-US to
        // en-GB gives en both times, so DistinctUntilChanged skips it. Switch drops the old
        // filtered stream so that items of the previous language leave the view.
        this.WhenAnyValue(vm => vm.Culture)
            .Select(culture => culture.TwoLetterISOLanguageName)
            .DistinctUntilChanged()
            .Select<string, IObservable<IChangeSet<StringObjectViewModel>>>(
                culture => Names.ToObservableChangeSet()
                    .Filter(n => n.Culture == culture))
            .Switch()
            .Bind(out _currentCultureNames)
            .DisposeMany()
            .Subscribe();

        Abbreviations.ToObservableChangeSet()
            .Filter(n => n.Culture == "en")
            .Bind(out _englishAbbreviations)
            .Subscribe();
        this.WhenAnyValue(vm => vm.Culture)
            .Select(culture => culture.TwoLetterISOLanguageName)
            .DistinctUntilChanged()
            .Select<string, IObservable<IChangeSet<StringObjectViewModel>>>(
                culture => Abbreviations.ToObservableChangeSet()
                    .Filter(n => n.Culture == culture))
            .Switch()
            .Bind(out _currentCultureAbbreviations)
            .DisposeMany()
            .Subscribe();

        // False when the UI language is English, because the English lists already show those
        // entries and a second current-language list would duplicate them.
        DisplayCurrentCulture = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => c.TwoLetterISOLanguageName != "en");

        // Wraps each FamilyModel in a FamilyViewModel. DisposeMany disposes a wrapper when its
        // model leaves Families, for example on the Families.Clear in Edit or Create.
        Families.ToObservableChangeSet()
            .Transform(s => new FamilyViewModel(s, _translationSource))
            .DisposeMany()
            .Bind(out _familyViewModels)
            .Subscribe();
    }

    /// <summary>
    /// Emits true only when the list is non-empty and every name has visible text. For example,
    /// names "Violins" and "  " give false. valid1 reacts to adds and removes, and valid2 reacts to
    /// edits of a Name inside an existing item. Merge lets either one trigger a new verdict.
    /// </summary>
    public IObservable<bool> AreNamesValid => this
        .WhenValueChanged(vm => vm.Names)
        .SelectMany(n =>
        {
            if (n is null)
            {
                return Observable.Return(false);
            }

            // Evaluate validity when the item list changes and whenever an individual item changes
            IObservable<bool> valid1 = n.ToObservableChangeSet()
                .Select(_ => n.All(i => !string.IsNullOrWhiteSpace(i.Name))
                             && n.Count > 0);
            IObservable<bool> valid2 = n.ToObservableChangeSet()
                .WhenValueChanged(so => so.Name)
                .Select(name => n.All(i => !string.IsNullOrWhiteSpace(i.Name))
                                && n.Count > 0);

            // Both streams compute the same verdict, so the order in which they fire doesn't
            // matter. The latest value wins.
            return Observable.Merge(valid1, valid2);
        });

    /// <summary>
    /// Same rule as AreNamesValid, applied to Abbreviations and backing the InvalidAbbreviations
    /// message.
    /// </summary>
    public IObservable<bool> AreAbbreviationsValid => this
        .WhenValueChanged(vm => vm.Abbreviations)
        .SelectMany(a =>
        {
            if (a is null)
            {
                return Observable.Return(false);
            }

            // Evaluate validity when the item list changes and whenever an individual item changes
            IObservable<bool> valid1 = a.ToObservableChangeSet()
                .Select(_ => a.All(i => !string.IsNullOrWhiteSpace(i.Name))
                             && a.Count > 0);
            IObservable<bool> valid2 = a.ToObservableChangeSet()
                .WhenValueChanged(so => so.Name)
                .Select(name => a.All(i => !string.IsNullOrWhiteSpace(i.Name))
                                && a.Count > 0);

            return Observable.Merge(valid1, valid2);
        });
    
    /// <summary>
    /// Loads an existing section for editing. UseInstruments should already have been called, or
    /// the section will show no instruments.
    /// </summary>
    public void Edit(SectionModel section)
    {
        FollowLanguage("SettingsEditSection", "EditSection");

        // Update properties
        Id = section.Id;
        EnsembleId = section.EnsembleId;
        IsBuiltIn = section.IsBuiltIn;
        Role = section.Role;
        IsEnabled = section.IsEnabled;
        DisplayIndex = section.SectionDisplayIndex;
        SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex;

        // Update family list from Service
        IEnumerable<FamilyModel> families = _sectionsService.GetFamilies();
        // Families must be refilled before the family lookup below. Clear disposes the old
        // wrappers, and AddRange flows synchronously through the Bind into FamilyViewModels. First
        // throws if the section's family id is not among the returned families.
        Families.Clear();
        Families.AddRange(families);

        // Update family
        Family = FamilyViewModels.First(f => f.FamilyModel.Id == section.Family.Id);

        // Update names
        Names.Clear();
        // Names are loaded into new StringObjectViewModels, so edits change these entries and not
        // the section, until OK builds a fresh model from them.
        Names.AddRange(section.Names.Select(n => new StringObjectViewModel(_translationSource)
        {
            Id = n.Id,
            Name = n.Name,
            IsDefault = n.IsDefault,
            Culture = n.Culture,
            IsPlural = n.IsPlural,
            IsBuiltIn = n.IsBuiltIn,
        }));

        // Update abbreviations
        Abbreviations.Clear();
        Abbreviations.AddRange(section.Abbreviations.Select(a => new StringObjectViewModel(_translationSource)
        {
            Id = a.Id,
            Name = a.Name,
            IsDefault = a.IsDefault,
            Culture = a.Culture,
            IsBuiltIn = a.IsBuiltIn,
        }));

        // Must run after Id is set, because it selects library instruments by memberships whose
        // SectionId equals Id.
        LoadSectionInstruments();
    }

    /// <summary>
    /// Prepares a new section with a fresh id. Role None makes the family, names, instruments and
    /// enable switch editable. First below throws if the service returns no families.
    /// </summary>
    public void Create(Guid ensembleId, int displayIndex, int sectionWithinOrchestraIndex)
    {
        FollowLanguage("SettingsNewSection", "NewSection");

        // Update properties
        Id = Guid.NewGuid();
        EnsembleId = ensembleId;
        IsBuiltIn = false;
        Role = SectionRole.None;
        IsEnabled = true;
        DisplayIndex = displayIndex;
        SectionWithinOrchestraIndex = sectionWithinOrchestraIndex;

        // Update family list from Service
        IEnumerable<FamilyModel> families = _sectionsService.GetFamilies();
        Families.Clear();
        Families.AddRange(families);

        // Update family (default to first family in list)
        Family = FamilyViewModels.First();

        // Update names
        Names.Clear();
        // One blank English default name and one blank English default abbreviation make both
        // lists non-empty but invalid, so OK stays disabled until the user types both.
        Names.Add(new StringObjectViewModel(_translationSource) { Name = "", Culture = "en", IsDefault = true });

        // Update abbreviations
        Abbreviations.Clear();
        Abbreviations.Add(new StringObjectViewModel(_translationSource) { Name = "", Culture = "en", IsDefault = true });

        LoadSectionInstruments();
    }

    /// <summary>
    /// Keeps Culture, Title and CardTitle in step with the UI language. WhenAnyValue emits the
    /// current culture at once, so all three are set before this returns.
    /// </summary>
    private void FollowLanguage(string titleKey, string cardTitleKey)
    {
        // Ends the subscription from an earlier Edit or Create, so only the latest title keys stay
        // live.
        _following?.Dispose();
        _following = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(culture =>
            {
                Culture = culture;
                Title = _translationSource[titleKey];
                CardTitle = _translationSource[cardTitleKey];
            });
    }

    internal System.Globalization.CultureInfo Culture
    {
        get => _culture;
        set => this.RaiseAndSetIfChanged(ref _culture, value);
    }

    public Guid EnsembleId { get; private set; }

    public bool IsBuiltIn { get; private set; }

    /// <summary>
    /// Several flags are derived from Role, so the setter raises change notifications for each of
    /// them. Otherwise bound controls would keep stale enabled or visible states.
    /// </summary>
    public SectionRole Role
    {
        get => _role;
        private set
        {
            this.RaiseAndSetIfChanged(ref _role, value);
            this.RaisePropertyChanged(nameof(IsRoleSection));
            this.RaisePropertyChanged(nameof(CanEditFamily));
            this.RaisePropertyChanged(nameof(CanEditNames));
            this.RaisePropertyChanged(nameof(ShowInstruments));
            this.RaisePropertyChanged(nameof(CanDisable));
        }
    }

    public bool IsRoleSection => Role != SectionRole.None;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
    }

    // Role sections cannot be disabled.
    public bool CanDisable => !IsRoleSection;

    public bool CanEditFamily => !IsRoleSection;

    public bool CanEditNames => !IsRoleSection;

    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    public int DisplayIndex
    {
        get => _displayIndex;
        set => this.RaiseAndSetIfChanged(ref _displayIndex, value);
    }

    public int SectionWithinOrchestraIndex
    {
        get => _sectionWithinOrchestraIndex;
        set => this.RaiseAndSetIfChanged(ref _sectionWithinOrchestraIndex, value);
    }

    public string CardTitle
    {
        get => _englishCardTitle;
        set => this.RaiseAndSetIfChanged(ref _englishCardTitle, value);
    }

    public string CurrentCultureCardTitle
    {
        get => _currentCultureCardTitle;
        set => this.RaiseAndSetIfChanged(ref _currentCultureCardTitle, value);
    }
    
    public IObservable<bool> DisplayCurrentCulture { get; }
    
    public FamilyViewModel Family
    {
        get => _family;
        set => this.RaiseAndSetIfChanged(ref _family, value);
    }
    
    public ReadOnlyObservableCollection<FamilyViewModel> FamilyViewModels => _familyViewModels;
    
    public ObservableCollection<FamilyModel> Families => _families;

    public ReadOnlyObservableCollection<StringObjectViewModel> EnglishNames => _englishNames;

    public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureNames => _currentCultureNames;

    public ObservableCollection<StringObjectViewModel> Names => _names;

    public ReadOnlyObservableCollection<StringObjectViewModel> EnglishAbbreviations => _englishAbbreviations;

    public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureAbbreviations => _currentCultureAbbreviations;

    public ObservableCollection<StringObjectViewModel> Abbreviations => _abbreviations;

    // The instruments currently in this section.
    public ObservableCollection<SectionInstrumentViewModel> SectionInstruments { get; } = [];

    public bool ShowInstruments => !IsRoleSection;

    /// <summary>
    /// Derived from SectionInstruments.Count. RaiseInstrumentsChanged raises its notification after
    /// each change to that list.
    /// </summary>
    public bool HasNoInstruments => SectionInstruments.Count == 0;

    private string _instrumentSearchText = "";
    /// <summary>
    /// Null is stored as an empty string. Every assignment reruns the search, including the resets
    /// to an empty string after loading and adding, which empty the match list.
    /// </summary>
    public string InstrumentSearchText
    {
        get => _instrumentSearchText;
        set
        {
            this.RaiseAndSetIfChanged(ref _instrumentSearchText, value ?? "");
            RefreshInstrumentMatches();
        }
    }

    public ObservableCollection<SectionInstrumentViewModel> InstrumentMatches { get; } = [];

    /// <summary>
    /// Raised at the end of RefreshInstrumentMatches, which is the only place InstrumentMatches
    /// changes.
    /// </summary>
    public bool HasInstrumentMatches => InstrumentMatches.Count > 0;

    public ReactiveCommand<SectionInstrumentViewModel, Unit> AddInstrumentCommand { get; }
    public ReactiveCommand<SectionInstrumentViewModel, Unit> RemoveInstrumentCommand { get; }

    /// <summary>
    /// Supplies the full instrument library this section's instruments are chosen from.
    /// </summary>
    public void UseInstruments(IEnumerable<InstrumentModel> library,
        Func<Guid, SectionModel> findSection = null)
    {
        // Takes a list snapshot of the library, so later changes to the passed sequence aren't
        // seen until UseInstruments is called again.
        _library = library.ToList();
        _findSection = findSection ?? (_ => null);
    }

    // The first membership that places the instrument in another section of this ensemble, if any.
    private (InstrumentMembershipModel Membership, SectionModel Section)? OtherSectionInEnsemble(
        InstrumentModel instrument)
    {
        // Skips memberships of this section, resolves the rest through _findSection and keeps only
        // sections with the same EnsembleId. The cast to a nullable tuple makes FirstOrDefault
        // return null when nothing matches. A plain value tuple would give a non-null default
        // instead, and Match's null check would never be true.
        return (instrument.Memberships ?? [])
            .Where(m => m.SectionId != Id)
            .Select(m => (Membership: m, Section: _findSection(m.SectionId)))
            .Where(m => m.Section?.EnsembleId == EnsembleId)
            .Select(m => ((InstrumentMembershipModel Membership, SectionModel Section)?)m)
            .FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the list of instruments whose memberships include this section. Each one is shown
    /// under its current-culture name, and the list is sorted case-insensitively, an order that
    /// AddInstrument keeps when inserting.
    /// </summary>
    private void LoadSectionInstruments()
    {
        SectionInstruments.Clear();
        var culture = _translationSource.CurrentCulture;
        // The flag built from the membership's IsBuiltIn marks instruments placed here by a
        // built-in membership. RemoveInstrument's CanRemove check then refuses them.
        SectionInstruments.AddRange(_library
            .Select(i => (Instrument: i, Membership: (i.Memberships ?? []).FirstOrDefault(m => m.SectionId == Id)))
            .Where(i => i.Membership != null)
            .Select(i => new SectionInstrumentViewModel(i.Instrument,
                i.Instrument.GetName(culture).Name,
                !i.Membership.IsBuiltIn, true, null))
            .OrderBy(i => i.Name, StringComparer.Create(culture, true)));

        // Remember which instruments the section started with.
        _originalInstrumentIds = SectionInstruments.Select(i => i.Instrument.Id).ToHashSet();

        // Clears any search left over from a previous edit, which also empties InstrumentMatches
        // through the setter.
        InstrumentSearchText = "";
        RaiseInstrumentsChanged();
    }

    /// <summary>
    /// Adds a search match to the section. The added entry only takes effect on the instruments
    /// when ApplyInstrumentsTo is called.
    /// </summary>
    private void AddInstrument(SectionInstrumentViewModel match)
    {
        // Ignores matches flagged as not addable, which Match produces for instruments held by a
        // built-in membership elsewhere in the ensemble. Also ignores instruments already in the
        // list, so a double add does nothing.
        if (!match.CanAdd || SectionInstruments.Any(i => i.Instrument.Id == match.Instrument.Id))
        {
            return;
        }

        // Insert at the case-insensitive sorted position (see LoadSectionInstruments).
        var culture = StringComparer.Create(_translationSource.CurrentCulture, true);
        // Counts the leading entries that sort at or before the new name, so equal names go after
        // existing ones. With Cello and Viola present, adding Flute gives index 1.
        int index = SectionInstruments.TakeWhile(i => culture.Compare(i.Name, match.Name) <= 0).Count();
        // The with expression stores a copy with the note about the other section cleared. It is
        // made removable because it was added during this session.
        SectionInstruments.Insert(index, match with { CanRemove = true, Detail = null });
        // Resetting the search empties the match list, so the added instrument can't be offered
        // again.
        InstrumentSearchText = "";
        RaiseInstrumentsChanged();
    }

    /// <summary>
    /// Removes only entries flagged removable. Built-in assignments loaded by
    /// LoadSectionInstruments stay.
    /// </summary>
    private void RemoveInstrument(SectionInstrumentViewModel instrument)
    {
        if (!instrument.CanRemove)
        {
            return;
        }

        SectionInstruments.Remove(instrument);

        // Show the removed instrument in the match list again, if it currently matches.
        RefreshInstrumentMatches();
        RaiseInstrumentsChanged();
    }
    
    /// <summary>
    /// Rebuilds the search results from the library, excluding instruments already in the section.
    /// It shows at most 10 results, taken after sorting by current-culture name.
    /// </summary>
    private void RefreshInstrumentMatches()
    {
        InstrumentMatches.Clear();
        // The typed text and each name and abbreviation pass through the same SearchKey, and
        // matching is an ordinal substring test on those keys.
        string key = InstrumentSettingsViewModel.SearchKey(InstrumentSearchText);
        // An empty key leaves the match list cleared, so no results show until something is typed.
        if (key.Length > 0)
        {
            var culture = _translationSource.CurrentCulture;
            var shown = SectionInstruments.Select(i => i.Instrument.Id).ToHashSet();
            // Any name or abbreviation in any culture can match, but the result is shown under the
            // name for the current culture.
            InstrumentMatches.AddRange(_library
                .Where(i => !shown.Contains(i.Id))
                .Where(i => i.Names.Any(n => InstrumentSettingsViewModel.SearchKey(n.Name)
                                                 .Contains(key, StringComparison.Ordinal))
                            || i.Abbreviations.Any(a => InstrumentSettingsViewModel.SearchKey(a.Name)
                                                            .Contains(key, StringComparison.Ordinal)))
                .Select(i => Match(i, i.GetName(culture).Name))
                .OrderBy(i => i.Name, StringComparer.Create(culture, true))
                .Take(10));
        }

        this.RaisePropertyChanged(nameof(HasInstrumentMatches));
    }

    // The search match for an instrument, noting any other section of this ensemble that holds it.
    private SectionInstrumentViewModel Match(InstrumentModel instrument, string name)
    {
        // There are three outcomes: not in another section of this ensemble, so it is added
        // without a note; in a custom section, so it can be added and that membership will be
        // released; or in a built-in section, so it is shown with a note but can't be added.
        var elsewhere = OtherSectionInEnsemble(instrument);
        if (elsewhere is null)
        {
            return new SectionInstrumentViewModel(instrument, name, true, true, null);
        }

        var (membership, section) = elsewhere.Value;
        var otherName = section.GetName(_translationSource.CurrentCulture).Name;
        if (!membership.IsBuiltIn)
        {
            return new SectionInstrumentViewModel(instrument, name, true, true,
                _translationSource.GetStringWithLiteralArguments("InOtherSection", otherName));
        }

        // A built-in membership elsewhere is never released by ApplyInstrumentsTo, so this match
        // is offered only as information.
        return new SectionInstrumentViewModel(instrument, name, true, false,
            _translationSource.GetStringWithLiteralArguments(
                "InOtherSectionBuiltIn", otherName));
    }

    private void RaiseInstrumentsChanged()
    {
        this.RaisePropertyChanged(nameof(HasNoInstruments));
    }

    /// <summary>
    /// Writes the section's instrument assignment into the memberships of the given instruments.
    /// Instruments removed here are detached from this section; instruments added
    /// here are assigned to it.
    /// </summary>
    public void ApplyInstrumentsTo(IEnumerable<InstrumentModel> library)
    {
        // Compares each instrument's wanted state, taken from the list on screen, with its current
        // memberships, and changes only instruments whose state differs.
        HashSet<Guid> target = SectionInstruments.Select(i => i.Instrument.Id).ToHashSet();
        foreach (InstrumentModel instrument in library)
        {
            IReadOnlyList<InstrumentMembershipModel> memberships = instrument.Memberships ?? [];
            bool desired = target.Contains(instrument.Id);
            bool current = memberships.Any(m => m.SectionId == Id);
            // Newly added: this appends a custom membership for this section in this ensemble.
            if (desired && !current)
            {
                // A membership in another custom section of this ensemble is released;
                // a built-in one is kept.
                var elsewhere = OtherSectionInEnsemble(instrument);
                // Only the first other membership found by OtherSectionInEnsemble is released, and
                // only if it is custom. When released is null, the filter below keeps every
                // membership.
                InstrumentMembershipModel released = elsewhere?.Membership is { IsBuiltIn: false } other
                    ? other
                    : null;
                // Assigns a new list, rather than changing the old one, that holds the kept
                // memberships plus the new one.
                instrument.Memberships = [
                    ..memberships.Where(m => m != released),
                    new InstrumentMembershipModel(Id, false, EnsembleId)
                ];
            }
            else if (!desired && current && _originalInstrumentIds.Contains(instrument.Id))
            {
                // Detach an instrument removed during this editing session, keeping built-in memberships.
                instrument.Memberships = memberships
                    .Where(m => m.SectionId != Id || m.IsBuiltIn).ToList();
            }
        }
    }

    /// <summary>
    /// Adds an empty entry for the given culture. Validation then fails until the user fills it in.
    /// </summary>
    public ReactiveCommand<string, Unit> AddNameCommand { get; set; }
    private void AddName(string culture)
    {
        Names.Add(new StringObjectViewModel(_translationSource) { Culture = culture });
    }

    public ReactiveCommand<Guid, Unit> RemoveEnglishNameCommand { get; set; }
    private void RemoveEnglishName(Guid id)
    {
        RemoveName(id, "en");
    }

    public ReactiveCommand<Guid, Unit> RemoveCurrentCultureNameCommand { get; set; }
    private void RemoveCurrentCultureName(Guid id)
    {
        RemoveName(id, _translationSource.CurrentCulture.TwoLetterISOLanguageName);
    }

    /// <summary>
    /// Removes the name with the given id. If that name was the default, the first remaining name
    /// of the culture becomes the default. For example, removing the default from en A and en B
    /// makes B the default. The remove commands' guard ensures such a name exists.
    /// </summary>
    private void RemoveName(Guid id, string culture)
    {
        StringObjectViewModel removeName = Names
            .Where(x => x.Id == id)
            .FirstOrDefault();
        if (removeName is null)
        {
            // An unknown id throws ArgumentException with a localized message, before anything is
            // removed.
            throw new ArgumentException(_translationSource.GetStringWithLiteralArguments("RemoveNameError", id.ToString()));
        }
        Names.Remove(removeName);
        
        if (removeName.IsDefault)
        {
            // We have deleted the default name, so select an alternative
            Names.First(n => n.Culture == culture).IsDefault = true;
        }
    }

    public ReactiveCommand<string, Unit> AddAbbreviationCommand { get; set; }
    private void AddAbbreviation(string culture)
    {
        Abbreviations.Add(new StringObjectViewModel(_translationSource) { Culture = culture });
    }

    public ReactiveCommand<Guid, Unit> RemoveEnglishAbbreviationCommand { get; set; }
    private void RemoveEnglishAbbreviation(Guid id)
    {
        RemoveAbbreviation(id, "en");
    }

    public ReactiveCommand<Guid, Unit> RemoveCurrentCultureAbbreviationCommand { get; set; }
    private void RemoveCurrentCultureAbbreviation(Guid id)
    {
        RemoveAbbreviation(id, _translationSource.CurrentCulture.TwoLetterISOLanguageName);
    }

    /// <summary>
    /// Same steps as RemoveName, applied to Abbreviations, including the fallback default within
    /// the culture.
    /// </summary>
    private void RemoveAbbreviation(Guid id, string culture)
    {
        StringObjectViewModel removeAbbreviation = Abbreviations
            .Where(x => x.Id == id)
            .FirstOrDefault();
        if (removeAbbreviation is null)
        {
            throw new ArgumentException(_translationSource.GetStringWithLiteralArguments("RemoveAbbreviationError", id.ToString()));
        }
        Abbreviations.Remove(removeAbbreviation);
        
        if (removeAbbreviation.IsDefault)
        {
            // We have deleted the default abbreviation, so select an alternative
            Abbreviations.First(a => a.Culture == culture).IsDefault = true;
        }
    }

    public ReactiveCommand<Unit, SectionModel> OKCommand { get; }
    /// <summary>
    /// Builds the result from the current state. Names and abbreviations go into new model objects,
    /// so the returned section shares no view models with this screen.
    /// </summary>
    private SectionModel OK()
    {
        SectionModel section = new()
        {
            Id = Id,
            EnsembleId = EnsembleId,
            IsBuiltIn = IsBuiltIn,
            Role = Role,
            // Role sections are always enabled, regardless of the checkbox.
            IsEnabled = IsEnabled || IsRoleSection,
            Family = Family.FamilyModel,
            SectionDisplayIndex = DisplayIndex,
            SectionWithinOrchestraIndex = SectionWithinOrchestraIndex,
            Names = Names.Select(n => new SectionNameModel(
                n.Id,
                n.Name,
                n.Culture, 
                n.IsDefault, 
                n.IsPlural, 
                n.IsBuiltIn
            )).ToObservableCollection(),
            Abbreviations = Abbreviations.Select(n => new SectionAbbreviationModel(
                n.Id,
                n.Name,
                n.Culture,
                n.IsDefault, 
                n.IsBuiltIn
            )).ToObservableCollection(),
        };
        return section;
    }
    
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    /// <summary>
    /// Changes nothing. Running the command only produces its completion for the caller to act on.
    /// </summary>
    private void Cancel() { }

    /// <summary>
    /// Ends the language subscription and disposes the family wrappers still in FamilyViewModels.
    /// Wrappers removed earlier were already disposed by DisposeMany.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _following?.Dispose();
            foreach (FamilyViewModel item in FamilyViewModels)
            {
                item.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}
