/*
 * Backs an editor for one instrument: the user picks a family and a section, keeps localized names
 * and abbreviations, and confirms to get back an InstrumentModel. The constructor first wires
 * every reactive piece: commands, validation rules, and DynamicData pipelines. Those pipelines
 * split Names and Abbreviations into English and current-culture views and wrap the section and
 * family models in view models. Create or Edit must then be called to fill the state, either with
 * defaults for a new instrument or with copies of an existing one. Changing Family reloads
 * Sections, and OKCommand, enabled only while validation passes, maps the edited state into a new
 * model.
 */
using rallezo.Infrastructure.Extensions;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Navigation;
using DynamicData.Binding;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ReactiveUI.Validation.Extensions;

namespace rallezo.ViewModels.Settings.Instrument
{
    /// <summary>
    /// Names and Abbreviations are the only editable lists; the English and current-culture
    /// collections are read-only views the constructor's pipelines keep in sync. Entries are
    /// therefore added and removed through Names and Abbreviations, never through the views.
    /// </summary>
    public class InstrumentSettingsEditViewModel : NavigationViewModelBase
    {
        private readonly IInstrumentsService _instrumentService;
        private readonly ISectionsService _sectionsService;
        private readonly TranslationSource _translationSource;

        public TranslationSource TranslationSource => _translationSource;

        private Guid _id;
        private int _displayIndex;
        private string _englishCardTitle = "";
        private string _currentCultureCardTitle = "";

        private ObservableCollection<StringObjectViewModel> _names = new ObservableCollection<StringObjectViewModel>();
        private ReadOnlyObservableCollection<StringObjectViewModel> _englishNames;
        private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureNames;

        private ObservableCollection<StringObjectViewModel> _abbreviations = new ObservableCollection<StringObjectViewModel>();
        private ReadOnlyObservableCollection<StringObjectViewModel> _englishAbbreviations;
        private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureAbbreviations;

        private SectionViewModel _section;
        private ReadOnlyObservableCollection<SectionViewModel> _sectionViewModels;
        private ObservableCollection<SectionModel> _sections;

        private FamilyViewModel _family;
        private ReadOnlyObservableCollection<FamilyViewModel> _familyViewModels;
        private ObservableCollection<FamilyModel> _families;

        public InstrumentSettingsEditViewModel(IInstrumentsService instrumentsService,
                                                ISectionsService sectionsService,
                                                TranslationSource translationSource)
        {
            _instrumentService = instrumentsService;
            _sectionsService = sectionsService;
            _translationSource = translationSource;

            _families = new ObservableCollection<FamilyModel>();
            _sections = new ObservableCollection<SectionModel>();
            _names = new ObservableCollection<StringObjectViewModel>();
            _abbreviations = new ObservableCollection<StringObjectViewModel>();

            AddNameCommand = ReactiveCommand.Create<string>(AddName);
            // Removing an English name is allowed only while more than one English name exists, so
            // English always keeps at least one entry. The condition is re-evaluated whenever the
            // Names reference or its Count changes: with two en entries the command is enabled,
            // and after one removal it disables.
            var canRemoveEnglishName = this.WhenAnyValue(
                vm => vm.Names,
                vm => vm.Names.Count,
                (names, count) => names!.Where(n => n.Culture == "en").Count() > 1);
            RemoveEnglishNameCommand = ReactiveCommand.Create<Guid>(RemoveEnglishName, canRemoveEnglishName);
            // Same guard for the current culture's names. CurrentCulture is observed as well, so
            // switching from, say, de to fr recounts against the fr entries.
            var canRemoveCurrentCultureName = this.WhenAnyValue(
                vm => vm.Names,
                vm => vm.Names.Count,
                vm => vm._translationSource.CurrentCulture,
                (names, count, _) => names!.Where(n => n.Culture == _translationSource.CurrentCulture.TwoLetterISOLanguageName).Count() > 1);
            RemoveCurrentCultureNameCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureName, canRemoveCurrentCultureName);

            AddAbbreviationCommand = ReactiveCommand.Create<string>(AddAbbreviation);
            // Abbreviations follow the same rule as names: at least one entry per culture must
            // remain.
            var canRemoveEnglishAbbreviation = this.WhenAnyValue(
                vm => vm.Abbreviations,
                vm => vm.Abbreviations.Count,
                (abbreviations, count) => abbreviations!.Where(n => n.Culture == "en").Count() > 1);
            RemoveEnglishAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveEnglishAbbreviation, canRemoveEnglishAbbreviation);
            var canRemoveCurrentCultureAbbreviation = this.WhenAnyValue(
                vm => vm.Abbreviations,
                vm => vm.Abbreviations.Count,
                vm => vm._translationSource.CurrentCulture,
                (abbreviations, count, _) => abbreviations!.Where(n => n.Culture == _translationSource.CurrentCulture.TwoLetterISOLanguageName).Count() > 1);
            RemoveCurrentCultureAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureAbbreviation, canRemoveCurrentCultureAbbreviation);

            // OK can execute only while every validation rule registered on this view model holds.
            OKCommand = ReactiveCommand.Create<InstrumentModel>(OK, this.IsValid());
            CancelCommand = ReactiveCommand.Create(Cancel);

            // The rule passes when AreNamesValid last emitted true; otherwise the localized
            // InvalidName text becomes the error message.
            this.ValidationRule(
                vm => vm.Names,
                AreNamesValid,
                valid => valid,
                valid => _translationSource["InvalidName"]);

            this.ValidationRule(
                vm => vm.Abbreviations,
                AreAbbreviationsValid,
                valid => valid,
                valid => _translationSource["InvalidAbbreviations"]);

            // Keeps EnglishNames as a live read-only view of the en entries in Names. Bind assigns
            // the field through its out parameter, so the field is set once here and other code
            // must not replace it.
            Names
                .ToObservableChangeSet()
                .Filter((StringObjectViewModel n) => n.Culture == "en")
                .Bind(out _englishNames)
                .Subscribe();

            // Each culture change builds a new filtered stream over Names, and Switch drops the
            // previous one, so CurrentCultureNames holds only the entries of the culture now
            // selected. When the current culture is en, this view holds the same entries as
            // EnglishNames.
            _translationSource
                .WhenAnyValue(ts => ts.CurrentCulture.TwoLetterISOLanguageName)
                .Select((string culture) => Names.ToObservableChangeSet().Filter(n => n.Culture == culture))
                .Switch()
                .Bind(out _currentCultureNames)
                .DisposeMany()
                .Subscribe();

            Abbreviations
                .ToObservableChangeSet()
                .Filter((StringObjectViewModel n) => n.Culture == "en")
                .Bind(out _englishAbbreviations)
                .Subscribe();

            _translationSource
                .WhenAnyValue(ts => ts.CurrentCulture.TwoLetterISOLanguageName)
                .Select((string culture) => Abbreviations.ToObservableChangeSet().Filter(n => n.Culture == culture))
                .Switch()
                .Bind(out _currentCultureAbbreviations)
                .DisposeMany()
                .Subscribe();

            // Emits true whenever the UI culture is not English (false for en, true for de) and
            // emits again on each culture change.
            DisplayCurrentCulture = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture).Select(c => c.TwoLetterISOLanguageName != "en");

            // Wraps each SectionModel in a SectionViewModel. SetSections reads SectionViewModels
            // right after filling Sections, so it relies on this pipeline updating synchronously.
            Sections
                .ToObservableChangeSet()
                .Transform((SectionModel s) => new SectionViewModel(s, _translationSource))
                .Bind(out _sectionViewModels)
                .Subscribe();

            Families
                .ToObservableChangeSet()
                .Transform((FamilyModel s) => new FamilyViewModel(s, _translationSource))
                .Bind(out _familyViewModels)
                .Subscribe();

            // Picking a family reloads that family's sections and selects the first one. Null is
            // skipped because the field starts unset.
            this.WhenAnyValue(vm => vm.Family)
                .Where(f => f != null)
                .Subscribe(f => SetSections(f!.FamilyModel.Id));
        }

        /// <summary>
        /// Emits validity for the current Names collection: true only when it has at least one
        /// entry and no entry's Name is null, empty or whitespace. It re-checks on structural
        /// changes and, through WhenValueChanged, on any edit to an item's Name, merging both
        /// signals. For example, ["Flute", "  "] gives false, and typing "Oboe" into the second
        /// entry turns it true.
        /// </summary>
        public IObservable<bool> AreNamesValid => this
            .WhenValueChanged(vm => vm.Names, true)
            .SelectMany((ObservableCollection<StringObjectViewModel> n) =>
            {
                // A null collection is reported as invalid instead of being observed.
                if (n == null)
                {
                    return Observable.Return(false);
                }

                var namesChanged = n
                    .ToObservableChangeSet()
                    .Select(x => !n.Any(i => string.IsNullOrWhiteSpace(i.Name)) && n.Count > 0);

                var elementsChanged = n
                    .ToObservableChangeSet()
                    .WhenValueChanged(so => so.Name, true)
                    .Select(name => !n.Any(i => string.IsNullOrWhiteSpace(i.Name)) && n.Count > 0);

                return namesChanged.Merge(elementsChanged);
            });

        /// <summary>
        /// Applies the same rules as AreNamesValid to Abbreviations: non-empty, and no blank Name.
        /// </summary>
        public IObservable<bool> AreAbbreviationsValid => this
            .WhenValueChanged(vm => vm.Abbreviations, true)
            .SelectMany((ObservableCollection<StringObjectViewModel> a) =>
            {
                if (a == null)
                {
                    return Observable.Return(false);
                }

                var abbreviationsChanged = a
                    .ToObservableChangeSet()
                    .Select(x => !a.Any(i => string.IsNullOrWhiteSpace(i.Name)) && a.Count > 0);

                var elementsChanged = a
                    .ToObservableChangeSet()
                    .WhenValueChanged(so => so.Name, true)
                    .Select(name => !a.Any(i => string.IsNullOrWhiteSpace(i.Name)) && a.Count > 0);

                return abbreviationsChanged.Merge(elementsChanged);
            });

        public void Create()
        {
            // Sets the localized titles now and again whenever the UI culture changes.
            this
                .WhenAnyValue(vm => vm._translationSource.CurrentCulture)
                .Subscribe(c =>
                {
                    Title = _translationSource["SettingsNewInstrument"];
                    CardTitle = _translationSource["NewInstrument"];
                });

            Id = Guid.NewGuid();
            // Places the new instrument after the current highest display index, e.g. 7 becomes 8.
            DisplayIndex = _instrumentService.GetMaxInstrumentDisplayIndex() + 1;

            var families = _sectionsService.GetFamilies();
            Families.Clear();
            Families.AddRange(families);
            // Families must hold at least one entry, since First throws on an empty sequence.
            Family = FamilyViewModels.First();
            SetSections(Family.FamilyModel.Id);

            Names.Clear();
            Abbreviations.Clear();

            var currentCulture = _translationSource.CurrentCulture.TwoLetterISOLanguageName;

            // A non-English culture gets its own empty default name and abbreviation, and English
            // always gets one too. With culture de the lists start as [de default, en default], so
            // each shown culture has exactly one default.
            if (currentCulture != "en")
            {
                AddName(currentCulture);
                Names.First(n => n.Culture == currentCulture).IsDefault = true;

                AddAbbreviation(currentCulture);
                Abbreviations.First(a => a.Culture == currentCulture).IsDefault = true;
            }

            AddName("en");
            Names.First(n => n.Culture == "en").IsDefault = true;

            AddAbbreviation("en");
            Abbreviations.First(a => a.Culture == "en").IsDefault = true;
        }

        public void Edit(InstrumentModel instrument)
        {
            this
                .WhenAnyValue(vm => vm._translationSource.CurrentCulture)
                .Subscribe(c =>
                {
                    Title = _translationSource["SettingsEditInstrument"];
                    CardTitle = _translationSource["EditInstrument"];
                });

            // Id and DisplayIndex are taken from the given instrument, so OK returns a model with
            // the same identity and position.
            Id = instrument.Id;
            DisplayIndex = instrument.DisplayIndex;
            var families = _sectionsService.GetFamilies();

            Families.Clear();
            Families.AddRange(families);
            // Setting Family fires the constructor's subscription, which loads sections and
            // selects the first one. The explicit SetSections call after it then reselects the
            // instrument's own section, so this order matters.
            Family = FamilyViewModels!.First(f => f.FamilyModel.Id == instrument.Family.Id);
            SetSections(instrument.Family.Id, instrument.Section.Id);

            // Names are copied into fresh view models, so edits stay local until OK builds a new
            // model from them.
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
            // The abbreviation mapping copies Id, Name, IsDefault and Culture but no plural flag,
            // unlike the name mapping.
            Abbreviations.AddRange(instrument.Abbreviations.Select(a => new StringObjectViewModel(_translationSource)
            {
                Id = a.Id,
                Name = a.Name,
                IsDefault = a.IsDefault,
                Culture = a.Culture
            }));
        }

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

        public ReadOnlyObservableCollection<StringObjectViewModel> EnglishNames => _englishNames;
        public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureNames => _currentCultureNames;
        public ObservableCollection<StringObjectViewModel> Names => _names;

        public ReadOnlyObservableCollection<StringObjectViewModel> EnglishAbbreviations => _englishAbbreviations;
        public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureAbbreviations => _currentCultureAbbreviations;
        public ObservableCollection<StringObjectViewModel> Abbreviations => _abbreviations;

        public SectionViewModel Section
        {
            get => _section;
            set => this.RaiseAndSetIfChanged(ref _section, value);
        }

        public ReadOnlyObservableCollection<SectionViewModel> SectionViewModels => _sectionViewModels;
        public ObservableCollection<SectionModel> Sections => _sections;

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

        /// <summary>
        /// Replaces Sections with the sections of the given family, then selects either the section
        /// with the given id or the first one. First throws if the family has no sections or the id
        /// is not among them.
        /// </summary>
        private void SetSections(Guid familyId, Guid? selectedSectionId = null)
        {
            var sections = _sectionsService.GetSectionsByFamilyId(familyId);

            Sections.Clear();
            Sections.AddRange(sections);
            this.Section = selectedSectionId.HasValue
                ? SectionViewModels.First(s => s.SectionModel.Id == selectedSectionId.Value)
                : SectionViewModels.First();
        }

        public ReactiveCommand<string, Unit> AddNameCommand { get; set; }

        /// <summary>
        /// The new entry shows up in EnglishNames or CurrentCultureNames through the constructor's
        /// filters when its culture matches.
        /// </summary>
        private void AddName(string culture)
        {
            var name = new StringObjectViewModel(_translationSource);
            name.Culture = culture;
            Names.Add(name);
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
        /// Removes the entry with the given id and throws a localized ArgumentException if none
        /// matches. If the removed entry was the default, the first remaining entry of the given
        /// culture becomes the default. The can-execute guards ensure at least one such entry
        /// remains, so removing the default of two en names promotes the other.
        /// </summary>
        private void RemoveName(Guid id, string culture)
        {
            var name = Names.Where(x => x.Id == id)
                .FirstOrDefault();

            if (name == null)
            {
                throw new ArgumentException(_translationSource.GetString("RemoveNameError", new string[] { id.ToString() }));
            }

            Names.Remove(name);

            if (name.IsDefault)
            {
                Names.First(n => n.Culture == culture).IsDefault = true;
            }
        }

        public ReactiveCommand<string, Unit> AddAbbreviationCommand { get; set; }

        /// <summary>
        /// Works like AddName; the new entry reaches the abbreviation views through the matching
        /// culture filter.
        /// </summary>
        private void AddAbbreviation(string culture)
        {
            var abbreviation = new StringObjectViewModel(_translationSource);
            abbreviation.Culture = culture;
            Abbreviations.Add(abbreviation);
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
        /// Mirrors RemoveName for abbreviations: lookup by id, a localized exception when nothing
        /// matches, and promotion of the first remaining entry of the culture when the default is
        /// removed.
        /// </summary>
        private void RemoveAbbreviation(Guid id, string culture)
        {
            var abbreviation = Abbreviations
                .Where(x => x.Id == id)
                .FirstOrDefault();

            if (abbreviation == null)
            {
                throw new ArgumentException(_translationSource.GetString("RemoveAbbreviationError", new string[] { id.ToString() }));
            }

            Abbreviations.Remove(abbreviation);

            if (abbreviation.IsDefault)
            {
                Abbreviations.First(a => a.Culture == culture).IsDefault = true;
            }
        }

        public ReactiveCommand<Unit, InstrumentModel> OKCommand { get; set; }

        private InstrumentModel OK()
        {
            // Builds a new model from the edited state instead of updating the model passed to
            // Edit.
            var instrument = new InstrumentModel()
            {
                Id = Id,
                Family = Family.FamilyModel,
                Section = Section.SectionModel,
                DisplayIndex = DisplayIndex,
                Names = Names.Select(n =>
                    new InstrumentNameModel()
                    {
                        Id = n.Id,
                        Name = n.Name,
                        IsDefault = n.IsDefault,
                        Culture = n.Culture,
                        IsPlural = n.IsPlural
                    }
                ).ToObservableCollection()
            };

            // Abbreviations are assigned after construction because each one points back to the
            // instrument object, which must exist first.
            instrument.Abbreviations = Abbreviations.Select(n =>
                    new InstrumentAbbreviationModel()
                    {
                        Id = n.Id,
                        Name = n.Name,
                        Instrument = instrument,
                        IsDefault = n.IsDefault,
                        Culture = n.Culture
                    }
                ).ToObservableCollection();

            return instrument;
        }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }

        /// <summary>
        /// Has no body, so executing CancelCommand changes no state in this view model.
        /// </summary>
        private void Cancel()
        {
        }
    }
}
