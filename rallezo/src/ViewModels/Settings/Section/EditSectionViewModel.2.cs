/*
 * Backs a screen for editing one orchestra section: Edit copies a SectionModel into editable
 * state, the user changes names, abbreviations and family, and OKCommand builds a new SectionModel
 * from that state. Names and Abbreviations are the single source lists; the English and
 * current-culture lists the view shows are filtered live projections of them, built once in the
 * constructor. The current culture comes from the shared TranslationSource, so a language switch
 * re-filters the current-culture lists and re-evaluates the remove commands. Two validation rules
 * watch the source lists, and OK can run only while both hold. Edit must run before OK, because OK
 * reads Family, which only Edit assigns here.
 */
using rallezo.Infrastructure;
using rallezo.Infrastructure.Extensions;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Settings.Instrument;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using System.Collections.ObjectModel;
using System.Runtime;
using System.Text;

namespace rallezo.ViewModels.Settings.Section
{
    /// <summary>
    /// Derives from NavigationViewModelBase, which supplies Title and the validation support used
    /// by ValidationRule and IsValid.
    /// </summary>
    public class EditSectionViewModel: NavigationViewModelBase
    {
        private readonly ISectionsService _sectionsService;
        private readonly TranslationSource _translationSource;
        private Guid _id;
        private int _displayIndex;
        private int _sectionWithinOrchestraIndex;
        private FamilyViewModel _family;
        private ReadOnlyObservableCollection<FamilyViewModel> _familyViewModels;
        private ReadOnlyObservableCollection<StringObjectViewModel> _englishNames;
        private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureNames;
        private ReadOnlyObservableCollection<StringObjectViewModel> _englishAbbreviations;
        private ReadOnlyObservableCollection<StringObjectViewModel> _currentCultureAbbreviations;
        private InstrumentModel _selectedInstrument;

        public TranslationSource TranslationSource 
        {
            get => _translationSource;
        }

        private string _englishCardTitle = "";
        private string _currentCultureCardTitle = "";
        /// <summary>
        /// These four collections are created once and never replaced, except Instruments, whose
        /// setter swaps the instance. The projections built in the constructor stay attached to
        /// these instances.
        /// </summary>
        private ObservableCollection<FamilyModel> _families = new ObservableCollection<FamilyModel>();
        private ObservableCollection<StringObjectViewModel> _names = new ObservableCollection<StringObjectViewModel>();
        private ObservableCollection<StringObjectViewModel> _abbreviations = new ObservableCollection<StringObjectViewModel>();
        private ObservableCollection<InstrumentModel> _instruments = new ObservableCollection<InstrumentModel>();

        /// <summary>
        /// Order matters here: the commands and rules are created first, then each derived
        /// collection is bound with Bind(out …), which assigns its backing field during the
        /// constructor. The filtered lists are filled at once and then track every later Add,
        /// Remove or Clear on the source lists.
        /// </summary>
        public EditSectionViewModel(ISectionsService sectionsService, TranslationSource translationSource)
        {
            _sectionsService = sectionsService;
            _translationSource = translationSource;

            AddNameCommand = ReactiveCommand.Create<string>(AddName);

            // Re-evaluated whenever Names.Count changes. The command is enabled only while more
            // than one English entry exists, so at least one English name always remains; with two
            // English names it is enabled, with one it is disabled.
            var canRemoveName = this.WhenAnyValue(vm => vm.Names,
                                    vm => vm.Names.Count,
                                    (names, count) => names!.Count(n => n.Culture == "en") > 1);
            RemoveEnglishNameCommand = ReactiveCommand.Create<Guid>(RemoveEnglishName, canRemoveName);

            // The culture is part of the trigger so the check reruns after a language switch. With
            // culture "de" and names in "en", "de" and "de", the count is 2 and removal is
            // allowed.
            var canRemoveCurrentCultureName = this.WhenAnyValue(vm => vm.Names,
                                                                    vm => vm.Names.Count,
                                                                    vm => vm._translationSource.CurrentCulture,
                                                                    (names, count, _) => names!.Count(n => n.Culture == _translationSource.CurrentCulture.TwoLetterISOLanguageName) > 1);
            RemoveCurrentCultureNameCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureName, canRemoveCurrentCultureName);

            AddAbbreviationCommand = ReactiveCommand.Create<string>(AddAbbreviation);

            var canRemoveEnglishAbbreviation = this.WhenAnyValue(vm => vm.Abbreviations,
                                    vm => vm.Abbreviations.Count,
                                    (abbrs, count) => abbrs!.Count(n => n.Culture == "en") > 1);
            RemoveEnglishAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveEnglishAbbreviation, canRemoveEnglishAbbreviation);

            var canRemoveCurrentCultureAbbreviation = this.WhenAnyValue(vm => vm.Abbreviations,
                                                                    vm => vm.Abbreviations.Count,
                                                                    vm => vm._translationSource.CurrentCulture,
                                                                    (abbrs, count, _) => abbrs!.Count(n => n.Culture == _translationSource.CurrentCulture.TwoLetterISOLanguageName) > 1);
            RemoveCurrentCultureAbbreviationCommand = ReactiveCommand.Create<Guid>(RemoveCurrentCultureAbbreviation, canRemoveCurrentCultureAbbreviation);

            // IsValid combines every ValidationRule registered on this object, so OK stays
            // disabled until both the names and the abbreviations rules report true.
            var canSave = this.IsValid();

            OKCommand = ReactiveCommand.Create(OK, canSave);
            CancelCommand = ReactiveCommand.Create(Cancel);

            // The message is looked up through the TranslationSource, so it follows the current
            // language.
            this.ValidationRule(vm => vm.Names,
                                AreNamesValid,
                                valid => valid,
                                valid => _translationSource["InvalidName"]);

            this.ValidationRule(vm => vm.Abbreviations,
                                AreAbbreviationsValid,
                                valid => valid,
                                valid => _translationSource["InvalidAbbreviations"]);

            this.WhenAnyValue(vm => vm._translationSource.CurrentCulture);

            // Each culture change builds a fresh filtered change set, and Switch drops the
            // previous one. For example, switching from "de" to "fr" replaces the shown German
            // entries with the French ones without touching Names itself.
            _translationSource.WhenAnyValue(ts => ts.CurrentCulture.TwoLetterISOLanguageName)
                                                    .Select(culture => Names.ToObservableChangeSet()
                                                    .Filter(n => n.Culture == culture))
                                                    .Switch()
                                                    .Bind(out _currentCultureNames)
                                                    .DisposeMany()
                                                    .Subscribe();

            _translationSource.WhenAnyValue(ts => ts.CurrentCulture.TwoLetterISOLanguageName)
                                                    .Select(culture => Abbreviations.ToObservableChangeSet()
                                                    .Filter(n => n.Culture == culture))
                                                    .Switch()
                                                    .Bind(out _currentCultureAbbreviations)
                                                    .DisposeMany()
                                                    .Subscribe();


            // English never changes, so this filter needs no Switch and stays bound to Names for
            // the life of the object.
            Names.ToObservableChangeSet()
                .Filter(n => n.Culture == "en")
                .Bind(out _englishNames)
                .Subscribe();



            Abbreviations.ToObservableChangeSet()
                .Filter(n => n.Culture == "en")
                .Bind(out _englishAbbreviations)
                .Subscribe();



            // Emits false while the UI language is English, because the English list already shows
            // those entries and a second list would duplicate it.
            DisplayCurrentCulture = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
                                        .Select(c => c.TwoLetterISOLanguageName != "en");

            // Wraps each FamilyModel in a FamilyViewModel. When Families is filled,
            // FamilyViewModels gets the matching wrappers, and Edit relies on that when it selects
            // one.
            Families.ToObservableChangeSet()
                .Transform(s => new FamilyViewModel(s, _translationSource))
                .Bind(out _familyViewModels)
                .Subscribe();


        }

        /// <summary>
        /// Emits true only when the list is non-empty and no entry has a null, empty or whitespace
        /// Name. For example, "Strings" plus "  " gives false, and "Strings" alone gives true. A
        /// new getter call builds a new observable chain.
        /// </summary>
        public IObservable<bool> AreNamesValid
        {
            get
            {
                var isValid = this.WhenValueChanged(vm => vm.Names)
                                        .SelectMany(n =>
                                        {
                                            if (n == null)
                                                return Observable.Return(false);

                                            // This covers structural changes: adds, removes and
                                            // clears all recompute the result over the whole list.
                                            var nameChanges = n.ToObservableChangeSet()
                                                .Select(x => !n.Any(i => string.IsNullOrWhiteSpace(i.Name)) && n.Count > 0);

                                            // This covers edits inside an entry. Typing into one
                                            // Name recomputes validity even though the list itself
                                            // did not change.
                                            var nameValueChanges = n.ToObservableChangeSet()
                                                .WhenValueChanged(so => so.Name)
                                                .Select(name => !n.Any(i => string.IsNullOrWhiteSpace(i.Name)) && n.Count > 0);

                                            return nameChanges.Merge(nameValueChanges);
                                        });

                return isValid;
            }
        }

        /// <summary>
        /// Same rule and structure as AreNamesValid, applied to Abbreviations: non-empty and no
        /// blank Name.
        /// </summary>
        public IObservable<bool> AreAbbreviationsValid
        {
            get
            {
                var isValid = this.WhenValueChanged(vm => vm.Abbreviations)
                                        .SelectMany(a =>
                                        {
                                            if (a == null)
                                                return Observable.Return(false);

                                            var nameChanges = a.ToObservableChangeSet()
                                                           .Select(x => !a.Any(i => string.IsNullOrWhiteSpace(i.Name)) && a.Count > 0);

                                            var nameValueChanges = a.ToObservableChangeSet()
                                                .WhenValueChanged(so => so.Name)
                                                .Select(name => !a.Any(i => string.IsNullOrWhiteSpace(i.Name)) && a.Count > 0);
                                            return nameChanges.Merge(nameValueChanges);
                                        });

                return isValid;
            }
        }

        /// <summary>
        /// Loads a section for editing. Families is filled before Family is chosen, because the
        /// selection is looked up in the wrappers derived from Families.
        /// </summary>
        public void Edit(SectionModel section)
        {
            // The titles are re-read from the TranslationSource on every culture change, so they
            // follow a language switch made while the screen is open.
            this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
                .Subscribe(c =>
                {
                    Title = _translationSource["SettingsEditSection"];
                    CardTitle = _translationSource["EditSection"];
                });

            Id = section.Id;

            DisplayIndex = section.SectionDisplayIndex;
            SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex;

            // The family list is reloaded from the service on every Edit, replacing any previous
            // contents.
            var families = _sectionsService.GetFamilies();
            Families.Clear();
            Families.AddRange(families);

            // First throws if the section's family Id is not among the loaded families, so the
            // service must return the section's own family.
            Family = FamilyViewModels.First(f => f.FamilyModel.Id == section.Family.Id);

            Names.Clear();
            // Copies each stored name into an editable wrapper, keeping its Id so that the remove
            // commands and OK can match it. IsPlural is carried over for names only.
            Names.AddRange(section.Names.Select(n => new StringObjectViewModel(_translationSource) { Id = n.Id, Name = n.Name, IsDefault = n.IsDefault, Culture = n.Culture, IsPlural = n.IsPlural }));

            Abbreviations.Clear();
            // Abbreviations have no plural flag, so only Id, Name, IsDefault and Culture are
            // copied.
            Abbreviations.AddRange(section.Abbreviations.Select(a => new StringObjectViewModel(_translationSource) { Id = a.Id, Name = a.Name, IsDefault = a.IsDefault, Culture = a.Culture }));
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

        // used for displaying the current culture
        public IObservable<bool> DisplayCurrentCulture { get; }

        public FamilyViewModel Family
        {
            get => _family;
            set => this.RaiseAndSetIfChanged(ref _family, value);
        }


        public ReadOnlyObservableCollection<FamilyViewModel> FamilyViewModels
        {
            get => _familyViewModels;
        }



        public ObservableCollection<FamilyModel> Families { get => _families; }

        public ReadOnlyObservableCollection<StringObjectViewModel> EnglishNames
        {
            get => _englishNames;
        }

        public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureNames
        {
            get => _currentCultureNames;
        }

        public ObservableCollection<StringObjectViewModel> Names { get => _names; }

        public ReadOnlyObservableCollection<StringObjectViewModel> EnglishAbbreviations
        {
            get => _englishAbbreviations;
        }

        public ReadOnlyObservableCollection<StringObjectViewModel> CurrentCultureAbbreviations
        {
            get => _currentCultureAbbreviations;
        }


        public ObservableCollection<StringObjectViewModel> Abbreviations { get => _abbreviations; }

        /// <summary>
        /// Unlike the other collections, this one can be replaced through its setter, and nothing
        /// bound in the constructor watches it.
        /// </summary>
        public ObservableCollection<InstrumentModel> Instruments { get => _instruments; set => _instruments = value; }

        public InstrumentModel SelectedInstrument
        {
            get => _selectedInstrument; set => this.RaiseAndSetIfChanged(ref _selectedInstrument, value);
        }



        public ReactiveCommand<string, Unit> AddNameCommand { get; set; }

        /// <summary>
        /// The culture comes from the command parameter, so the view decides which language the new
        /// blank entry belongs to. A blank entry makes AreNamesValid false until its Name is
        /// filled.
        /// </summary>
        private void AddName(string culture)
        {
            var sov = new StringObjectViewModel(_translationSource) { Culture = culture };
            Names.Add(sov);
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
        /// Removes by Id, then passes the default flag on if needed. The culture argument only
        /// chooses which remaining entry inherits the default.
        /// </summary>
        private void RemoveName(Guid id, string culture)
        {
            // An unknown Id throws an ArgumentException with a localized message instead of doing
            // nothing.
            var name = Names.Where(x => x.Id == id).FirstOrDefault() 
                ?? throw new ArgumentException(_translationSource.GetString("RemoveNameError", id.ToString()));

            

            Names.Remove(name);

            // When the removed entry was the default, the first remaining entry of the same
            // culture becomes the default. The can-execute rule requires more than one entry of
            // that culture, so one is still there for First to find.
            if (name.IsDefault)
            {
                Names.First(n => n.Culture == culture).IsDefault = true;
            }
        }

        public ReactiveCommand<string, Unit> AddAbbreviationCommand { get; set; }

        /// <summary>
        /// Same as AddName, but for Abbreviations. The new entry starts with a blank Name, so
        /// AreAbbreviationsValid stays false until it is filled.
        /// </summary>
        private void AddAbbreviation(string culture)
        {
            var sov = new StringObjectViewModel(_translationSource) { Culture = culture };
            Abbreviations.Add(sov);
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
        /// Mirrors RemoveName: an unknown Id throws, and a removed default passes its flag to the
        /// first remaining abbreviation of the same culture.
        /// </summary>
        private void RemoveAbbreviation(Guid id, string culture)
        {
            var abbreviation = Abbreviations.Where(x => x.Id == id).FirstOrDefault()
                ?? throw new ArgumentException(_translationSource.GetString("RemoveAbbreviationError", id.ToString()));

            Abbreviations.Remove(abbreviation);

            if (abbreviation.IsDefault)
            {
                Abbreviations.First(a => a.Culture == culture).IsDefault = true;
            }
        }

        public ReactiveCommand<Unit, SectionModel> OKCommand { get; }

        /// <summary>
        /// Builds a new SectionModel from the current state rather than changing the one passed to
        /// Edit; the command returns it as its result. Each entry keeps its Id, so stored names and
        /// abbreviations can be matched, and entries added here carry the Ids their wrappers were
        /// created with.
        /// </summary>
        private SectionModel OK()
        {
            return new SectionModel()
            {
                Id = Id,
                Family = Family.FamilyModel,
                SectionDisplayIndex = DisplayIndex,
                SectionWithinOrchestraIndex = SectionWithinOrchestraIndex,
                Names = Names.Select(n => new SectionNameModel(n.Id, n.Name, n.Culture, n.IsDefault, n.IsPlural)).ToObservableCollection(),
                Abbreviations = Abbreviations.Select(n => new SectionAbbreviationModel(n.Id, n.Name, n.Culture, n.IsDefault)).ToObservableCollection()
            };
        }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        private void Cancel()
        {

        }
    }
}
