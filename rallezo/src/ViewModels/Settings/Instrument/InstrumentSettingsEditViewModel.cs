/*
 * Edits one instrument record. Create or Edit fills the shared Names, Abbreviations, Families and
 * Memberships collections. DynamicData pipelines built in the constructor project these
 * collections into English-only and interface-language views for the two columns of the screen.
 * Validation observables watch both lists for emptiness or blank entries and gate OKCommand, which
 * builds an InstrumentModel from the current state. FollowLanguage keeps Culture, Title and
 * CardTitle in step with the translation source, so the interface-language views re-filter when
 * the language changes. Membership rows and family wrappers hold subscriptions, so they are
 * disposed when replaced and when the view model is disposed.
 */
using rallezo.Lang;
using rallezo.ViewModels.Settings.Ensemble;
using rallezo.ViewModels.Settings.Section;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using DynamicData;
using DynamicData.Binding;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using rallezo.ViewModels.Navigation;

namespace rallezo.ViewModels.Settings.Instrument;

public class InstrumentSettingsEditViewModel : NavigationViewModelBase
{
    private readonly IInstrumentsService _instrumentService;
    private readonly ISectionsService _sectionsService;
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Subscription to the translation source's culture, opened by FollowLanguage; only one is kept
    /// alive at a time.
    /// </summary>
    private IDisposable? _following;
    private CultureInfo _culture;

    private Guid _id;

    private string _englishCardTitle = "", _currentCultureCardTitle = "";

    private ReadOnlyObservableCollection<StringObjectViewModel> _englishNames;
    private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureNames;
    private ObservableCollection<StringObjectViewModel> _names = [];

    private ReadOnlyObservableCollection<StringObjectViewModel> _englishAbbreviations;

    private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureAbbreviations;
    private ObservableCollection<StringObjectViewModel> _abbreviations = [];

    private FamilyViewModel _family;
    private ReadOnlyObservableCollection<FamilyViewModel> _familyViewModels;
    private ObservableCollection<FamilyModel> _families = [];

    public TranslationSource TranslationSource => _translationSource;

    /// <summary>
    /// Every command, validation rule and filtered view is wired here, once, against the Names,
    /// Abbreviations and Families instances. Create and Edit therefore refill those same
    /// collections rather than replacing them.
    /// </summary>
    public InstrumentSettingsEditViewModel(IInstrumentsService instrumentsService, ISectionsService sectionsService, TranslationSource translationSource)
    {
        _instrumentService = instrumentsService;
        _sectionsService = sectionsService;
        this._translationSource = translationSource;
        _culture = translationSource.CurrentCulture;
        _families = [];
        _names = [];
        _abbreviations = [];

        AddNameCommand = ReactiveCommand.Create<string>(AddName);

        // Removing is enabled only while more than one English name exists, so the English column
        // always keeps at least one entry. RemoveName relies on this when it reassigns the default
        // flag.
        RemoveEnglishNameCommand = ReactiveCommand.Create<Guid>(RemoveEnglishName,

            this.WhenAnyValue(vm => vm.Names, vm => vm.Names.Count).Select(items => items.Property1.Count(n => n.Culture == "en") > 1));

        // This uses the same rule as for English names, counted in the interface language's
        // two-letter code. It re-evaluates when Culture changes, for example from "de" to "fr".
        RemoveCurrentCultureNameCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureName,
            this.WhenAnyValue(vm => vm.Names, vm => vm.Names.Count, vm => vm.Culture)
                .Select(items => items.Property1.Count(n => n.Culture == items.Property3.TwoLetterISOLanguageName) > 1));

        AddAbbreviationCommand = ReactiveCommand.Create<string>(AddAbbreviation);

        RemoveEnglishAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveEnglishAbbreviation,
            this.WhenAnyValue(vm => vm.Abbreviations, vm => vm.Abbreviations.Count).Select(items => items.Property1.Count(n => n.Culture == "en") > 1));

        RemoveCurrentCultureAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureAbbreviation,
            this.WhenAnyValue(vm => vm.Abbreviations, vm => vm.Abbreviations.Count, vm => vm.Culture)
                .Select(items => items.Property1.Count(n => n.Culture == items.Property3.TwoLetterISOLanguageName) > 1));

        // OK is enabled only while every validation rule registered below holds.
        OKCommand = ReactiveCommand.Create(OK, this.IsValid());

        CancelCommand = ReactiveCommand.Create(Cancel);

        // The rule fails, and its translated message shows, whenever AreNamesValid emits false.
        this.ValidationRule(vm => vm.Names, AreNamesValid, valid => valid == true, valid => _translationSource["InvalidName"]);

        this.ValidationRule(vm => vm.Abbreviations, AreAbbreviationsValid, valid => valid == true, valid => _translationSource["InvalidAbbreviations"]);

        // The resetThreshold of 25 makes Bind issue a single reset instead of individual changes
        // when a batch exceeds 25 items, for example a large AddRange in Edit.
        Names.ToObservableChangeSet().Filter(n => n.Culture == "en").Bind(out _englishNames, 25).Subscribe();

        // DistinctUntilChanged on the two-letter code skips rebuilding when only the region
        // changes (en-US to en-GB gives "en" both times). Switch drops the previous culture's
        // filter and binds the output collection to the new one.
        this.WhenAnyValue(vm => vm.Culture).Select(culture => culture.TwoLetterISOLanguageName).DistinctUntilChanged().Select(culture => Names.ToObservableChangeSet().Filter(n => n.Culture == culture)).Switch().Bind(out _currentCultureNames, 25).DisposeMany().Subscribe();

        Abbreviations.ToObservableChangeSet().Filter(n => n.Culture == "en").Bind(out _englishAbbreviations, 25).Subscribe();

        this.WhenAnyValue(vm => vm.Culture).Select(culture => culture.TwoLetterISOLanguageName).DistinctUntilChanged().Select(culture => Abbreviations.ToObservableChangeSet().Filter(n => n.Culture == culture)).Switch().Bind(out _currentCultureAbbreviations, 25).DisposeMany().Subscribe();

        // Emits true when the interface language is not English, so the second language column is
        // shown.
        DisplayCurrentCulture = _translationSource.WhenAnyValue(t => t.CurrentCulture).Select(c => c.TwoLetterISOLanguageName != "en");


        // Each FamilyModel is wrapped in a FamilyViewModel. DisposeMany disposes the wrappers that
        // leave the source, for example on Families.Clear in Create or Edit.
        Families.ToObservableChangeSet().Transform(s => new FamilyViewModel(s, _translationSource)).DisposeMany().Bind(out _familyViewModels, 25).Subscribe();
    }

    /// <summary>
    /// Emits on every collection change and on every Name edit of any item. The result is true only
    /// if the list is non-empty and no name is null or whitespace: one English entry with "" gives
    /// false, and typing "Flute" gives true. A null Names gives false.
    /// </summary>
    public IObservable<bool> AreNamesValid
    {
        get => this.WhenValueChanged(vm => vm.Names, true).SelectMany(n => n is not null ? n.ToObservableChangeSet().Select(x => !n.Any(i => string.IsNullOrWhiteSpace(i.Name)) && n.Count > 0).Merge(n.ToObservableChangeSet().WhenValueChanged(so => so.Name, true).Select(name => !n.Any(i => string.IsNullOrWhiteSpace(i.Name)) && n.Count > 0)) : Observable.Return(false));
    }


    public IObservable<bool> AreAbbreviationsValid
    {
        get => this.WhenValueChanged(vm => vm.Abbreviations, true).SelectMany(a => a is not null ? a.ToObservableChangeSet().Select(x => !a.Any(i => string.IsNullOrWhiteSpace(i.Name)) && a.Count > 0).Merge(a.ToObservableChangeSet().WhenValueChanged(so => so.Name, true).Select(name => !a.Any(i => string.IsNullOrWhiteSpace(i.Name)) && a.Count > 0)) : Observable.Return(false));
    }

    /// <summary>
    /// Prepares a blank instrument with a new Id, the first family and one empty default name and
    /// abbreviation for English, plus one for the interface language when it is not English.
    /// </summary>
    public void Create(IEnumerable<EnsembleViewModel> ensembles, SectionSettingsViewModel sections)
    {
        FollowLanguage("SettingsNewInstrument", "NewInstrument");
        Id = Guid.NewGuid();
        var families = _sectionsService.GetFamilies();
        Families.Clear();
        Families.AddRange(families);
        Family = FamilyViewModels.First();
        SetMemberships(ensembles, sections, []);

        // The default ensemble's row is preferred; otherwise the first row with more than one
        // choice is used. Count > 1 guarantees that Choices[1] exists below.
        var initialChoiceRow = Memberships.FirstOrDefault(r => r.Ensemble.IsDefault && r.Choices.Count > 1)
                               ?? Memberships.FirstOrDefault(r => r.Choices.Count > 1);
        // The first choice is skipped, and the first remaining choice whose section belongs to the
        // selected family is picked. If none matches, the second choice is used.
        if (initialChoiceRow is not null)
            initialChoiceRow.SelectedChoice = initialChoiceRow.Choices.Skip(1).FirstOrDefault(c => c.Section.Family.Id == Family.FamilyModel.Id) ?? initialChoiceRow.Choices[1];

        Names.Clear();
        Abbreviations.Clear();

        var translationSourceCurrentCultureTwoLetterIso = _translationSource.CurrentCulture.TwoLetterISOLanguageName;
        if (translationSourceCurrentCultureTwoLetterIso != "en")
        {
            // Each culture gets exactly one entry flagged IsDefault. First finds the entry just
            // added only if no earlier entry of that culture exists.
            AddName(translationSourceCurrentCultureTwoLetterIso);
            Names.First(n => n.Culture == translationSourceCurrentCultureTwoLetterIso).IsDefault = true;

            AddAbbreviation(translationSourceCurrentCultureTwoLetterIso);
            Abbreviations.First(a => a.Culture == translationSourceCurrentCultureTwoLetterIso).IsDefault = true;
        }

        AddName("en");
        Names.First(n => n.Culture == "en").IsDefault = true;

        AddAbbreviation("en");
        Abbreviations.First(a => a.Culture == "en").IsDefault = true;
    }

    /// <summary>
    /// Loads an existing instrument. The family must exist among the service's families, or First
    /// throws. A null Memberships is treated as empty.
    /// </summary>
    public void Edit(InstrumentModel instrument, IEnumerable<EnsembleViewModel> ensembles, SectionSettingsViewModel sections)
    {
        FollowLanguage("SettingsEditInstrument", "EditInstrument");
        Id = instrument.Id;
        var families = _sectionsService.GetFamilies();
        Families.Clear();
        Families.AddRange(families);
        Family = FamilyViewModels.First(f => f.FamilyModel.Id == instrument.Family.Id);
        SetMemberships(ensembles, sections, instrument.Memberships ?? []);

        Names.Clear();
        Names.AddRange(instrument.Names.Select(n => new StringObjectViewModel(_translationSource)
        {
            Id = n.Id,
            Name = n.Name,
            IsDefault = n.IsDefault,
            Culture = n.Culture,
            IsPlural = n.IsPlural
        }));

        Abbreviations.Clear();

        // IsPlural is not copied for abbreviations, so they keep the StringObjectViewModel
        // default.
        Abbreviations.AddRange(instrument.Abbreviations.Select(a => new StringObjectViewModel(_translationSource)
        {
            Id = a.Id,
            Name = a.Name,
            IsDefault = a.IsDefault,
            Culture = a.Culture
        }));
    }

    /// <summary>
    /// The previous subscription is disposed first, so reopening the editor does not stack
    /// handlers. WhenAnyValue emits the current culture immediately, so the titles are set before
    /// the first change.
    /// </summary>
    private void FollowLanguage(string titleKey, string cardTitleKey)
    {
        _following?.Dispose();
        _following = this._translationSource.WhenAnyValue(t => t.CurrentCulture).Subscribe(culture =>
        {
            Culture = culture;
            Title = _translationSource[titleKey];
            CardTitle = _translationSource[cardTitleKey];
        });
    }

    /// <summary>
    /// Raises change notification so that the command guards and the culture-filtered views react
    /// when the language changes.
    /// </summary>
    internal CultureInfo Culture
    {
        get => _culture;
        set => this.RaiseAndSetIfChanged(ref _culture, value);
    }

    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    /// <summary>
    /// Set by FollowLanguage from the card title key.
    /// </summary>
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

    public ReadOnlyObservableCollection<StringObjectViewModel> EnglishNames
    {
        get => _englishNames;
    }

    public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureNames => _currentCultureNames;

    public ObservableCollection<StringObjectViewModel> Names
    {
        get => _names;
    }

    public ReadOnlyObservableCollection<StringObjectViewModel> EnglishAbbreviations
    {
        get => _englishAbbreviations;
    }

    public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureAbbreviations
    {
        get => _currentCultureAbbreviations;
    }

    public ObservableCollection<StringObjectViewModel> Abbreviations
    {
        get => _abbreviations;
    }

    /// <summary>
    /// One row per ensemble. Replaced wholesale by <see cref="SetMemberships"/> each time the editor
    /// is opened; rows hold their own subscriptions, so they must be disposed before replacement.
    /// </summary>
    public ObservableCollection<InstrumentMembershipRowViewModel> Memberships { get; } = [];

    /// <summary>
    /// Any previous rows are disposed before the list is cleared, because each row holds its own
    /// subscriptions. Each ensemble gets one row, holding the first membership whose SectionId is
    /// one of that ensemble's sections, or null if none matches.
    /// </summary>
    private void SetMemberships(
        IEnumerable<EnsembleViewModel> ensembles,
        SectionSettingsViewModel sections,
        IReadOnlyList<InstrumentMembershipModel> memberships)
    {
        DisposeMemberships();
        Memberships.Clear();
        foreach (var ensemble in ensembles)
        {
            var ensembleSections = sections.SectionsOf(ensemble.Id);
            var membership = memberships.FirstOrDefault(m => ensembleSections.Any(s => s.Id == m.SectionId));
            Memberships.Add(new InstrumentMembershipRowViewModel(ensemble, ensembleSections, membership,
                _translationSource));
        }
    }

    public FamilyViewModel Family
    {
        get => _family;
        set => this.RaiseAndSetIfChanged(ref _family, value);
    }

    public ReadOnlyObservableCollection<FamilyViewModel> FamilyViewModels => _familyViewModels;

    public ObservableCollection<FamilyModel> Families
    {
        get => _families;
        set => _families = value;
    }

    public ReactiveCommand<string, Unit> AddNameCommand { get; set; }

    /// <summary>
    /// Adds an empty name in the given culture. The empty name keeps validation false until text is
    /// entered.
    /// </summary>
    private void AddName(string culture) => Names.Add(
        new StringObjectViewModel(_translationSource) { Culture = culture }
    );

    public ReactiveCommand<Guid, Unit> RemoveEnglishNameCommand { get; set; }

    private void RemoveEnglishName(Guid id) => RemoveName(id, "en");

    public ReactiveCommand<Guid, Unit> RemoveCurrentCultureNameCommand { get; set; }

    private void RemoveCurrentCultureName(Guid id) => RemoveName(id, _translationSource.CurrentCulture.TwoLetterISOLanguageName);

    /// <summary>
    /// If the removed entry was the default, the flag moves to the first remaining entry of the
    /// given culture. The command guards ensure at least one entry remains. An unknown id throws
    /// with a translated message.
    /// </summary>
    private void RemoveName(Guid id, string culture)
    {
        var name = Names.Where(x => x.Id == id).FirstOrDefault();
        if (name is null) throw new ArgumentException(_translationSource.GetStringWithLiteralArguments("RemoveNameError", id.ToString()));
        Names.Remove(name);
        if (name.IsDefault) Names.First(n => n.Culture == culture).IsDefault = true;
    }

    public ReactiveCommand<string, Unit> AddAbbreviationCommand { get; set; }

    /// <summary>
    /// Adds an empty abbreviation, which fails validation until it is filled in.
    /// </summary>
    private void AddAbbreviation(string culture) => Abbreviations.Add(
        new StringObjectViewModel(_translationSource) { Culture = culture }
    );

    public ReactiveCommand<Guid, Unit> RemoveEnglishAbbreviationCommand { get; set; }

    private void RemoveEnglishAbbreviation(Guid id) => RemoveAbbreviation(id, "en");

    public ReactiveCommand<Guid, Unit> RemoveCurrentCultureAbbreviationCommand { get; set; }

    private void RemoveCurrentCultureAbbreviation(Guid id) => RemoveAbbreviation(id, _translationSource.CurrentCulture.TwoLetterISOLanguageName);

    /// <summary>
    /// Follows the same rules as RemoveName: an unknown id throws, and a removed default passes its
    /// flag to the first remaining abbreviation of the culture.
    /// </summary>
    private void RemoveAbbreviation(Guid id, string culture)
    {
        var abbreviation = Abbreviations.Where(x => x.Id == id).FirstOrDefault();
        if (abbreviation is null) throw new ArgumentException(_translationSource.GetStringWithLiteralArguments("RemoveAbbreviationError", id.ToString()));
        Abbreviations.Remove(abbreviation);
        if (abbreviation.IsDefault) Abbreviations.First(a => a.Culture == culture).IsDefault = true;
    }

    public ReactiveCommand<Unit, InstrumentModel> OKCommand { get; set; }

    /// <summary>
    /// Builds the result from the current editor state. OfType drops null results from the
    /// membership rows, so only rows that yield a model are kept.
    /// </summary>
    private InstrumentModel OK()
    {
        var instrument = new InstrumentModel
        {
            Id = Id,

            Family = Family.FamilyModel,

            Memberships = Memberships.Select(r => r.ToModel()).OfType<InstrumentMembershipModel>().ToList(),

            Names = Names.Select(n => new InstrumentNameModel { Id = n.Id, Name = n.Name, IsDefault = n.IsDefault, Culture = n.Culture, IsPlural = n.IsPlural }).ToObservableCollection()
        };

        // Assigned after construction because each abbreviation points back to the instrument
        // object being built.
        instrument.Abbreviations = Abbreviations.Select(n => new InstrumentAbbreviationModel { Id = n.Id, Name = n.Name, Instrument = instrument, IsDefault = n.IsDefault, Culture = n.Culture }).ToObservableCollection();

        return instrument;
    }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }

    /// <summary>
    /// Does nothing; the command exists only so the caller can observe its execution.
    /// </summary>
    private void Cancel() { }

    private void DisposeMemberships()
    {
        foreach (var row in Memberships) row.Dispose();
    }

    /// <summary>
    /// Releases the language subscription, the family wrappers and the membership rows before the
    /// base class disposes its own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _following?.Dispose();
            foreach (var family in FamilyViewModels) family.Dispose();
            DisposeMemberships();
        }

        base.Dispose(disposing);
    }
}
