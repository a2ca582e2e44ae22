/*
 * Edits the file naming settings for one ensemble at a time, while keeping unsaved edits for every
 * ensemble visited. Each ensemble's file naming profile and section naming groups are loaded into
 * editable properties. When the user switches ensemble, the current edits go into an in-memory
 * draft map. On save, every draft whose ensemble is still listed is written. Template edits, the
 * naming properties, the example player and work, the UI culture and pending section group changes
 * all feed one shared observable that renders four example file names. InitialiseAsync must run
 * first, because the SelectedEnsemble setter loads nothing until it has.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services.Ensembles;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;
using rallezo.ViewModels.Settings.Ensemble;
using rallezo.ViewModels.Templates;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace rallezo.ViewModels.Settings.File
{
    /// <summary>
    /// The tab title and tooltip keys go to the base class, which also supplies _icon and
    /// _translationSource used below.
    /// </summary>
    public class FileSettingsViewModel : SettingsTabViewModelBase, ISettingsTabViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private readonly IInstrumentsService _instrumentsService;
        private readonly ISectionsService _sectionsService;
        private readonly IFileNamingProfileService _fileNamingProfileService;
        private readonly ICurrentEnsemble _currentEnsemble;
        private FileNamingProfileModel? _profile;
        private Guid _currentEnsembleId;
        /// <summary>
        /// Holds unsaved edits keyed by ensemble id. KeepDraft writes an entry whenever the shown
        /// ensemble changes or a save starts, and later writes for the same id overwrite it.
        /// InitialiseAsync and SaveData empty the map.
        /// </summary>
        private readonly Dictionary<Guid, EnsembleDraft> _drafts = new();
        /// <summary>
        /// Stays false until InitialiseAsync has read the current ensemble id. Until then,
        /// selections made while UseEnsembles binds the list pick an ensemble without loading its
        /// profile.
        /// </summary>
        private bool _initialised;
        /// <summary>
        /// Starts as an empty wrapper, so EnsembleChoices and ShowEnsembleSelector can be read
        /// before UseEnsembles replaces it with the bound collection.
        /// </summary>
        private ReadOnlyObservableCollection<EnsembleViewModel> _ensembleChoices =
            new(new ObservableCollection<EnsembleViewModel>());
        private EnsembleViewModel? _selectedEnsemble;
        /// <summary>
        /// Created on first use by the ShowEnsembleCommand property.
        /// </summary>
        private ReactiveCommand<Guid, Unit>? _showEnsembleCommand;
        private IDisposable? _ensemblesSubscription;

        public FileSettingsViewModel(
            ISettingsService settingsService,
            IInstrumentsService instrumentsService,
            ISectionsService sectionsService,
            IFileNamingProfileService fileNamingProfileService,
            ICurrentEnsemble currentEnsemble,
            TranslationSource translationSource,
            SectionNamingGroupsSettingsViewModel sectionNamingGroups)
            : base(translationSource, "FileSettings", "FileSettingsToolTip")
        {
            _icon = "cus-name-files";
            _settingsService = settingsService;
            _instrumentsService = instrumentsService;
            _sectionsService = sectionsService;
            _fileNamingProfileService = fileNamingProfileService;
            _currentEnsemble = currentEnsemble;
            SectionNamingGroups = sectionNamingGroups;
            // These placeholders stay until InitialiseExampleWork and InitialiseExamplePlayer
            // replace them. BuildExamplePreview returns empty names while the player has no
            // section.
            _examplePlayer = new PlayerModel();
            _exampleWork = new WorkModel();
            // Builds one token menu per FileNameTokenCategory, in the order Enum.GetValues returns
            // them. The four menu properties below read TokenMenus by index 0 to 3, so they depend
            // on that order.
            Editor = new TemplateEditorViewModel(
                _translationSource,
                Enum.GetValues<FileNameTokenCategory>().Select(category =>
                    new TemplateTokenMenu(
                        _translationSource[MenuHeaderKey(category)],
                        FileNameTokens.All.Where(t => t.Category == category)
                            .Select(t => t.Key)
                            .ToArray())),
                ["_", "-", " ", ".", ",", "(", ")", "[", "]"]);
            // Every template edit re-runs the character check, so FileNameProblems always matches
            // the loaded or edited template.
            Editor.TemplateChanged.Subscribe(_ => OnTemplateChanged());
            // The tab counts as valid only while FileNameProblems is empty. Its message joins
            // every problem with a space, so problems "A." and "B." read "A. B.".
            this.ValidationRule(
                this.WhenAnyValue(vm => vm.FileNameProblems),
                problems => problems.Count == 0,
                problems => string.Join(" ", problems));
            // All four example properties subscribe to this one stream. Replay(1).RefCount() lets
            // them share one BuildExamplePreview per change, and gives later subscribers the
            // latest preview at once.
            var exampleText = CreateExamplePreviewObservable(Editor.TemplateChanged);
            _exampleText = exampleText
                .Select(p => p.CompleteName)
                .ToProperty(this, x => x.ExampleText, deferSubscription: false);
            _exampleNoArrText = exampleText
                .Select(p => p.NoArrName)
                .ToProperty(this, x => x.ExampleNoArrText, deferSubscription: false);
            _exampleNoOrchText = exampleText
                .Select(p => p.NoOrchName)
                .ToProperty(this, x => x.ExampleNoOrchText, deferSubscription: false);
            _exampleNoArrOrchText = exampleText
                .Select(p => p.NeitherName)
                .ToProperty(this, x => x.ExampleNoArrOrchText, deferSubscription: false);
        }

        /// <summary>
        /// Resets drafts and the shown profile, then loads the selected or current ensemble.
        /// </summary>
        public override async Task InitialiseAsync()
        {
            // When called off the UI thread, the method re-enters itself on the UI thread. The
            // lambda stores the task started there, and the outer await then waits for that task
            // to finish. Awaiting InvokeAsync alone would only wait until the task had started.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                var initialisationTask = Task.CompletedTask;
                await Dispatcher.UIThread.InvokeAsync(() => initialisationTask = InitialiseAsync());
                await initialisationTask;
                return;
            }

            InitialiseExampleWork();
            // Clearing _profile before ShowEnsembleAsync makes its KeepDraft a no-op, so the
            // previous session's edits are dropped rather than stored as a draft.
            _drafts.Clear();
            _profile = null;
            _currentEnsembleId = await _currentEnsemble.GetIdAsync();
            _initialised = true;
            // Prefers an ensemble the user already selected, and otherwise falls back to the
            // current ensemble.
            await ShowEnsembleAsync(SelectedEnsemble?.Id ?? _currentEnsembleId);
            // Runs after _profile is set, so the loaded ensemble is the one selected. The
            // SelectedEnsemble setter then skips a reload because the id equals
            // _profile.EnsembleId.
            SelectDefaultEnsemble();
        }

        /// <summary>
        /// Writes every pending draft and clears the review flag. It uses the same UI-thread
        /// re-entry as InitialiseAsync.
        /// </summary>
        public override async Task SaveData()
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                var saveTask = Task.CompletedTask;
                await Dispatcher.UIThread.InvokeAsync(() => saveTask = SaveData());
                await saveTask;
                return;
            }

            // Stores the shown ensemble's edits as a draft first, so they are saved in the same
            // loop as the others.
            KeepDraft();
            // Drafts for ensembles no longer in EnsembleChoices, which excludes new ensembles, are
            // skipped here and then discarded by the Clear below.
            var ensembleIds = EnsembleChoices.Select(e => e.Id).ToHashSet();
            foreach (var (ensembleId, draft) in _drafts.Where(d => ensembleIds.Contains(d.Key)))
            {
                // Each ensemble's naming groups are saved before its profile. The profile is
                // stored with TemplateNeedsReview cleared.
                await SectionNamingGroups.SaveAsync(ensembleId, draft.Groups);
                await _fileNamingProfileService.SaveAsync(
                    draft.Profile with { TemplateNeedsReview = false });
            }

            // Clears the flag on the shown profile too, so a later KeepDraft can't carry the old
            // flag into a draft.
            if (_profile != null)
                _profile = _profile with { TemplateNeedsReview = false };
            // With the map empty, the next ensemble switch reloads its data from the services
            // rather than from a draft.
            _drafts.Clear();
            TemplateNeedsReview = false;
        }

        /// <summary>
        /// Binds the choices to the given list, leaving out entries marked IsNew. AutoRefresh on
        /// Name re-emits a renamed ensemble so the view shows the new name.
        /// </summary>
        public void UseEnsembles(ObservableCollection<EnsembleViewModel> ensembles)
        {
            _ensemblesSubscription?.Dispose();
            _ensemblesSubscription = ensembles.ToObservableChangeSet()
                .AutoRefresh(e => e.Name)
                .Filter(e => !e.IsNew)
                .Bind(out _ensembleChoices)
                .Subscribe(_ =>
                {
                    this.RaisePropertyChanged(nameof(EnsembleChoices));
                    this.RaisePropertyChanged(nameof(ShowEnsembleSelector));
                    // Drops a selection that left the list, so SelectDefaultEnsemble below can
                    // choose a replacement. The field is written directly because the setter
                    // ignores null.
                    if (_selectedEnsemble != null && !_ensembleChoices.Contains(_selectedEnsemble))
                        _selectedEnsemble = null;
                    SelectDefaultEnsemble();
                });
        }

        public ReadOnlyObservableCollection<EnsembleViewModel> EnsembleChoices => _ensembleChoices;

        public bool ShowEnsembleSelector => EnsembleChoices.Count > 1;

        /// <summary>
        /// A null value is ignored, so the view can't clear the selection. Only UseEnsembles clears
        /// it, through the field.
        /// </summary>
        public EnsembleViewModel? SelectedEnsemble
        {
            get => _selectedEnsemble;
            set
            {
                if (value == null || value == _selectedEnsemble)
                    return;
                this.RaiseAndSetIfChanged(ref _selectedEnsemble, value);
                // Loads only after initialisation, and only when the ensemble differs from the
                // shown profile. The command is started without waiting for it.
                if (_initialised && value.Id != _profile?.EnsembleId)
                    ShowEnsembleCommand.Execute(value.Id).Subscribe();
            }
        }

        /// <summary>
        /// Does nothing while a selection exists. Otherwise it tries, in order: the shown profile's
        /// ensemble, the current ensemble, the one marked default, then the first choice. An empty
        /// list yields null, which the setter ignores.
        /// </summary>
        private void SelectDefaultEnsemble()
        {
            if (_selectedEnsemble != null)
                return;
            var id = _profile?.EnsembleId ?? _currentEnsembleId;
            SelectedEnsemble = EnsembleChoices.FirstOrDefault(e => e.Id == id)
                ?? EnsembleChoices.FirstOrDefault(e => e.IsDefault)
                ?? EnsembleChoices.FirstOrDefault();
        }

        /// <summary>
        /// Wraps ShowEnsembleAsync in a command that is created on first use.
        /// </summary>
        private ReactiveCommand<Guid, Unit> ShowEnsembleCommand =>
            _showEnsembleCommand ??= ReactiveCommand.CreateFromTask<Guid>(ShowEnsembleAsync);

        /// <summary>
        /// KeepDraft must run while _profile still holds the previous ensemble, so its edits are
        /// filed under that ensemble's id. The example player is rebuilt before the profile is
        /// shown, so the preview rebuilds triggered by ShowProfile use the new ensemble's sections.
        /// </summary>
        private async Task ShowEnsembleAsync(Guid ensembleId)
        {
            KeepDraft();
            InitialiseExamplePlayer(ensembleId);

            // A draft restores unsaved edits when the user switches back. Without one, the groups
            // and profile come fresh from the services.
            if (_drafts.TryGetValue(ensembleId, out var draft))
            {
                SectionNamingGroups.Show(ensembleId, draft.Groups);
                ShowProfile(draft.Profile);
            }
            else
            {
                await SectionNamingGroups.InitialiseAsync(ensembleId);
                var profile = await _fileNamingProfileService.GetForEnsembleAsync(ensembleId);
                ShowProfile(profile);
            }
        }

        /// <summary>
        /// Does nothing before the first profile is shown. Otherwise it snapshots the edited
        /// profile and pending groups under the shown ensemble's id.
        /// </summary>
        private void KeepDraft()
        {
            if (_profile != null)
                _drafts[_profile.EnsembleId] =
                    new EnsembleDraft(CurrentProfile(), SectionNamingGroups.GetPendingConfiguration());
        }

        /// <summary>
        /// _profile is set before the template loads. Loading raises TemplateChanged, and
        /// OnTemplateChanged uses _profile to leave the shown ensemble out of the other-drafts
        /// check.
        /// </summary>
        private void ShowProfile(FileNamingProfileModel profile)
        {
            _profile = profile;
            Editor.Template.Load(profile.Template.Text);
            TemplateNeedsReview = profile.TemplateNeedsReview;
            FileNameStyle = profile.FileNameStyle;
            SectionNumberStyle = profile.NumberStyles.Section;
            PlayerWithinOrchestraNumberStyle = profile.NumberStyles.PlayerWithinOrchestra;
            PlayerWithinSectionNumberStyle = profile.NumberStyles.PlayerWithinSection;
            DoublingText = profile.DoublingText;
            InstrumentAndNumberSeparator = profile.InstrumentAndNumberSeparator;
            PlayerWithinOrchestraNumberStartNumber = profile.PlayerWithinOrchestraNumberStartNumber;
            UseRomanPartNumbers = profile.UseRomanPartNumbers;
            OverdubAbbreviation = profile.OverdubAbbreviation;
            SubNumberStyle = profile.SubNumbers.Style;
            SubNumberSeparator = profile.SubNumbers.Separator;
            SubNumberOverdubs = profile.SubNumbers.Overdubs;
            SubNumberInPartName = profile.SubNumbers.InPartName;
            CombinedPartNameStyle = profile.CombinedParts.Style;
            CombinedPartsSkipNumbers = profile.CombinedParts.SkipNumbers;
            NameSubNumberStyle = profile.NameSubNumbers.Style;
            NameSubNumberSeparator = profile.NameSubNumbers.Separator;
        }

        /// <summary>
        /// Needs _profile to be set; KeepDraft, its only caller, checks this. Using `with` keeps
        /// the fields not edited here, such as EnsembleId. Null strings become empty.
        /// </summary>
        private FileNamingProfileModel CurrentProfile() => _profile! with
        {
            Template = Editor.Template.Template,
            TemplateNeedsReview = TemplateNeedsReview,
            FileNameStyle = FileNameStyle,
            NumberStyles = new FileNameNumberStyles(
                SectionNumberStyle, PlayerWithinOrchestraNumberStyle, PlayerWithinSectionNumberStyle),
            PlayerWithinOrchestraNumberStartNumber = PlayerWithinOrchestraNumberStartNumber,
            DoublingText = DoublingText ?? "",
            InstrumentAndNumberSeparator = InstrumentAndNumberSeparator ?? "",
            UseRomanPartNumbers = UseRomanPartNumbers,
            OverdubAbbreviation = OverdubAbbreviation ?? "",
            SubNumbers = new SubNumberFormat(
                SubNumberStyle, SubNumberSeparator, SubNumberOverdubs, SubNumberInPartName),
            CombinedParts = new CombinedPartFormat(CombinedPartNameStyle, CombinedPartsSkipNumbers),
            NameSubNumbers = new SubNumberFormat(
                NameSubNumberStyle, NameSubNumberSeparator, false, false)
        };

        /// <summary>
        /// Pairs an ensemble's edited profile with its pending section naming groups, so both are
        /// restored or saved together.
        /// </summary>
        private sealed record EnsembleDraft(
            FileNamingProfileModel Profile,
            SectionNamingGroupSettingsData Groups);

        public TemplateEditorViewModel Editor { get; }

        /// <summary>
        /// Index i is the menu built for the i-th FileNameTokenCategory value in the constructor.
        /// </summary>
        public IReadOnlyList<FileNameTokenMenuItemViewModel> AuthorshipMenu => Editor.TokenMenus[0].Items;
        public IReadOnlyList<FileNameTokenMenuItemViewModel> WorkInfoMenu => Editor.TokenMenus[1].Items;
        public IReadOnlyList<FileNameTokenMenuItemViewModel> PartInfoMenu => Editor.TokenMenus[2].Items;
        public IReadOnlyList<FileNameTokenMenuItemViewModel> NumberingMenu => Editor.TokenMenus[3].Items;

        private bool _templateNeedsReview;

        /// <summary>
        /// Only ShowProfile and SaveData set this flag.
        /// </summary>
        public bool TemplateNeedsReview
        {
            get => _templateNeedsReview;
            private set => this.RaiseAndSetIfChanged(ref _templateNeedsReview, value);
        }

        private FileNameStyle _fileNameStyle;

        public FileNameStyle FileNameStyle
        {
            get => _fileNameStyle;
            set => this.RaiseAndSetIfChanged(ref _fileNameStyle, value);
        }

        /// <summary>
        /// Any category other than the three named ones gets the numbering header key.
        /// </summary>
        private static string MenuHeaderKey(FileNameTokenCategory category) => category switch
        {
            FileNameTokenCategory.Authorship => "FileNameMenuAuthorship", FileNameTokenCategory.WorkInfo => "WorkInfo",
            FileNameTokenCategory.PartInfo => "FileNameMenuPartInfo", _ => "FileNameMenuNumbering"
        };

        /// <summary>
        /// Two or more invalid characters use the plural message with the characters joined as "a,
        /// b", while one uses the singular message. A draft whose ensemble is missing from
        /// EnsembleChoices has no name, and OfType&lt;string&gt;() drops it.
        /// </summary>
        private void OnTemplateChanged()
        {
            var problems = new List<FileNameTemplateProblemViewModel>();
            var invalid = Editor.Template.Template.InvalidFileNameCharacters().Select(c => c.ToString()).ToArray();
            if (invalid.Length > 0)
                problems.Add(new FileNameTemplateProblemViewModel(
                    _translationSource.GetStringWithLiteralArguments(
                        invalid.Length > 1 ? "InvalidCharacters" : "InvalidCharacter", string.Join(", ", invalid)),
                    FluentAvalonia.UI.Controls.FAInfoBarSeverity.Error));
            // Other ensembles' drafts are never shown, yet can make a profile refuse to save.
            foreach (var name in _drafts.Values
                         .Where(d => d.Profile.EnsembleId != _profile?.EnsembleId
                                     && d.Profile.Template.InvalidFileNameCharacters().Count > 0)
                         .Select(d => EnsembleChoices
                             .FirstOrDefault(e => e.Id == d.Profile.EnsembleId)?.Name)
                         .OfType<string>().ToArray())
                problems.Add(new FileNameTemplateProblemViewModel(
                    _translationSource.GetStringWithLiteralArguments("FileNameOtherEnsembleInvalidCharacters", name),
                    FluentAvalonia.UI.Controls.FAInfoBarSeverity.Error));
            // The same problems are both shown in the editor and stored in FileNameProblems for
            // the validation rule.
            Editor.SetExtraProblems(problems);
            FileNameProblems = problems.Select(p => p.Message).ToList();
        }

        /// <summary>
        /// Starts empty, so the tab is valid until the first check runs.
        /// </summary>
        private IReadOnlyList<string> _fileNameProblems = Array.Empty<string>();

        public IReadOnlyList<string> FileNameProblems
        {
            get => _fileNameProblems;
            private set => this.RaiseAndSetIfChanged(ref _fileNameProblems, value);
        }

        public SectionNamingGroupsSettingsViewModel SectionNamingGroups { get; }

        private FileNameNumberStyle _sectionNumberStyle;

        public FileNameNumberStyle SectionNumberStyle
        {
            get => _sectionNumberStyle;
            set => this.RaiseAndSetIfChanged(ref _sectionNumberStyle, value);
        }

        private FileNameNumberStyle _playerWithinOrchestraNumberStyle;

        /// <summary>
        /// SubNumberPreview also depends on this property, so it gets a change notification as
        /// well.
        /// </summary>
        public FileNameNumberStyle PlayerWithinOrchestraNumberStyle
        {
            get => _playerWithinOrchestraNumberStyle;
            set
            {
                this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStyle, value);
                this.RaisePropertyChanged(nameof(SubNumberPreview));
            }
        }

        private FileNameNumberStyle _playerWithinSectionNumberStyle;

        public FileNameNumberStyle PlayerWithinSectionNumberStyle
        {
            get => _playerWithinSectionNumberStyle;
            set => this.RaiseAndSetIfChanged(ref _playerWithinSectionNumberStyle, value);
        }

        private int _playerWithinOrchestraNumberStartNumber;

        public int PlayerWithinOrchestraNumberStartNumber
        {
            get => _playerWithinOrchestraNumberStartNumber;
            set => this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStartNumber, value);
        }

        private bool _useRomanPartNumbers;

        public bool UseRomanPartNumbers
        {
            get => _useRomanPartNumbers;
            set => this.RaiseAndSetIfChanged(ref _useRomanPartNumbers, value);
        }

        private WorkModel _exampleWork;

        public WorkModel ExampleWork
        {
            get => _exampleWork;
            set => this.RaiseAndSetIfChanged(ref _exampleWork, value);
        }

        private PlayerModel _examplePlayer;

        public PlayerModel ExamplePlayer
        {
            get => _examplePlayer;
            set => this.RaiseAndSetIfChanged(ref _examplePlayer, value);
        }

        private string _doublingText = string.Empty;

        [global::rallezo.Validation.FileNameCharacters]
        public string DoublingText
        {
            get => _doublingText;
            set => this.RaiseAndSetIfChanged(ref _doublingText, value);
        }

        private string _instrumentAndNumberSeparator = string.Empty;

        [global::rallezo.Validation.FileNameCharacters]
        public string InstrumentAndNumberSeparator
        {
            get => _instrumentAndNumberSeparator;
            set => this.RaiseAndSetIfChanged(ref _instrumentAndNumberSeparator, value);
        }

        private string _overdubAbbreviation;

        public string OverdubAbbreviation
        {
            get => _overdubAbbreviation;
            set => this.RaiseAndSetIfChanged(ref _overdubAbbreviation, value);
        }

        private SubNumberStyle _subNumberStyle;

        public SubNumberStyle SubNumberStyle
        {
            get => _subNumberStyle;
            set
            {
                this.RaiseAndSetIfChanged(ref _subNumberStyle, value);
                this.RaisePropertyChanged(nameof(SubNumberPreview));
            }
        }

        private string _subNumberSeparator = string.Empty;

        [global::rallezo.Validation.FileNameCharacters]
        public string SubNumberSeparator
        {
            get => _subNumberSeparator;
            set
            {
                // A null from the view is stored as empty, so the sub-number formats and
                // CurrentProfile never receive null.
                this.RaiseAndSetIfChanged(ref _subNumberSeparator, value ?? string.Empty);
                this.RaisePropertyChanged(nameof(SubNumberPreview));
            }
        }

        private bool _subNumberOverdubs;

        public bool SubNumberOverdubs
        {
            get => _subNumberOverdubs;
            set => this.RaiseAndSetIfChanged(ref _subNumberOverdubs, value);
        }

        private bool _subNumberInPartName;

        public bool SubNumberInPartName
        {
            get => _subNumberInPartName;
            set => this.RaiseAndSetIfChanged(ref _subNumberInPartName, value);
        }

        private CombinedPartNameStyle _combinedPartNameStyle;

        public CombinedPartNameStyle CombinedPartNameStyle
        {
            get => _combinedPartNameStyle;
            set => this.RaiseAndSetIfChanged(ref _combinedPartNameStyle, value);
        }

        private bool _combinedPartsSkipNumbers;

        public bool CombinedPartsSkipNumbers
        {
            get => _combinedPartsSkipNumbers;
            set => this.RaiseAndSetIfChanged(ref _combinedPartsSkipNumbers, value);
        }

        private SubNumberStyle _nameSubNumberStyle;

        public SubNumberStyle NameSubNumberStyle
        {
            get => _nameSubNumberStyle;
            set
            {
                this.RaiseAndSetIfChanged(ref _nameSubNumberStyle, value);
                this.RaisePropertyChanged(nameof(NameSubNumberPreview));
            }
        }

        private string _nameSubNumberSeparator = string.Empty;

        [global::rallezo.Validation.FileNameCharacters]
        public string NameSubNumberSeparator
        {
            get => _nameSubNumberSeparator;
            set
            {
                this.RaiseAndSetIfChanged(ref _nameSubNumberSeparator, value ?? string.Empty);
                this.RaisePropertyChanged(nameof(NameSubNumberPreview));
            }
        }

        /// <summary>
        /// Recomputed on every read, and refreshed through the notifications raised by the style
        /// and separator setters. It shows sub numbers 1 and 2 formatted after a fixed part name.
        /// </summary>
        public string NameSubNumberPreview
        {
            get
            {
                var format = new SubNumberFormat(NameSubNumberStyle, NameSubNumberSeparator, false, false);
                return $"Cornet 2{format.Format(1)}, Cornet 2{format.Format(2)}";
            }
        }

        /// <summary>
        /// Renders 9 in the orchestra number style, first on its own and then followed by sub
        /// numbers 1 and 2. If the style renders 9 as "9", the text starts "9, 9".
        /// </summary>
        public string SubNumberPreview
        {
            get
            {
                var format = new SubNumberFormat(SubNumberStyle, SubNumberSeparator, false, false);
                var number = PlayerWithinOrchestraNumberStyle.ToNumberString(9);
                return $"{number}, {number}{format.Format(1)}, {number}{format.Format(2)}";
            }
        }

        /// <summary>
        /// Used twice: to find the clarinet section and as the extra instrument in the clarinet
        /// example part.
        /// </summary>
        private const string BassClarinetAbbreviation = "BCl";

        private readonly ObservableAsPropertyHelper<string> _exampleText;
        private readonly ObservableAsPropertyHelper<string> _exampleNoArrText;
        private readonly ObservableAsPropertyHelper<string> _exampleNoOrchText;
        private readonly ObservableAsPropertyHelper<string> _exampleNoArrOrchText;

        public string ExampleText => _exampleText.Value;
        public string ExampleNoArrText => _exampleNoArrText.Value;
        public string ExampleNoOrchText => _exampleNoOrchText.Value;
        public string ExampleNoArrOrchText => _exampleNoArrOrchText.Value;

        private void InitialiseExampleWork()
        {
            ExampleWork = TemplateExamples.Work();
        }

        /// <summary>
        /// WhenAnyValue emits the current values on subscription, so a preview is built without any
        /// edit. Sub-number and combined-part properties are not watched, so changing them doesn't
        /// rebuild the examples.
        /// </summary>
        private IObservable<ExamplePreview> CreateExamplePreviewObservable(
            IObservable<Unit> templateChanged)
        {
            var settingsChanged = this.WhenAnyValue(
                    x => x.SectionNumberStyle,
                    x => x.PlayerWithinOrchestraNumberStyle,
                    x => x.PlayerWithinSectionNumberStyle,
                    x => x.DoublingText,
                    x => x.InstrumentAndNumberSeparator,
                    x => x.UseRomanPartNumbers,
                    x => x.OverdubAbbreviation)
                .Select(_ => Unit.Default);
            var fileNameStyleChanged = this.WhenAnyValue(x => x.FileNameStyle)
                .Select(_ => Unit.Default);
            var playerChanged = this.WhenAnyValue(x => x.ExamplePlayer, x => x.ExampleWork)
                .Select(_ => Unit.Default);
            var cultureChanged = _translationSource.WhenAnyValue(t => t.CurrentCulture)
                .Select(_ => Unit.Default);
            return Observable.Merge(
                    templateChanged,
                    settingsChanged,
                    playerChanged,
                    cultureChanged,
                    fileNameStyleChanged,
                    SectionNamingGroups.PendingConfigurationChanged)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Select(_ => BuildExamplePreview())
                .Replay(1)
                .RefCount();
        }
        /// <summary>
        /// Returns empty names when there is no example section or no abbreviations, for example
        /// when no part section has instruments. Otherwise it sets up the example player in place
        /// and renders the template four ways.
        /// </summary>
        private ExamplePreview BuildExamplePreview()
        {
            var preview = new ExamplePreview();
            if (ExampleWork is null || ExamplePlayer?.Section is null)
                return preview;
            if (_exampleAbbreviations.Length == 0)
                return preview;
            ExamplePlayer.SetPartAbbreviationsAndInstruments(
                ExamplePlayerPart,
                _exampleAbbreviations,
                DoublingText,
                InstrumentAndNumberSeparator,
                UseRomanPartNumbers,
                OverdubAbbreviation ?? string.Empty,
                _translationSource.CurrentCulture,
                new PartDesignationPatterns(_translationSource.GetStringWithLiteralArguments));

            var resolve = FileNameTokens.Resolver(ExampleWork, ExamplePlayer,
                new FileNameNumberStyles(
                    SectionNumberStyle, PlayerWithinOrchestraNumberStyle, PlayerWithinSectionNumberStyle),
                FileNameStyle);
            var template = Editor.Template.Template;
            string? groupNumber = null;
            // The group number is worked out only when the template mentions that token.
            // Configuration errors show a translated placeholder instead of failing the whole
            // preview.
            if (template.Contains("PlayerWithinSectionGroupNumber"))
            {
                try
                {
                    var configuration = new SectionGroupNumberingConfiguration(
                        SectionNamingGroups.GetPendingConfiguration());
                    groupNumber = configuration.Format(ExamplePlayer.Section.Id, 9, 0);
                }
                catch (ArgumentException)
                {
                    groupNumber = _translationSource["SectionNamingGroupPreviewUnavailable"];
                }
                catch (InvalidOperationException)
                {
                    groupNumber = _translationSource["SectionNamingGroupPreviewUnavailable"];
                }
            }
            // That one key uses the precomputed group number; every other key goes to the
            // resolver.
            string TokenValue(string key) => key == "PlayerWithinSectionGroupNumber"
                ? groupNumber! : resolve(key);
            // The four names differ only in the arranger and orchestra flags: true/true for
            // complete, false/true without arranger, true/false without orchestra, and false/false
            // for neither.
            string Preview(bool arranger, bool orchestra) => template.Render(
                arranger, orchestra, TokenValue);
            preview.CompleteName = Preview(true, true);
            preview.NoArrName = Preview(false, true);
            preview.NoOrchName = Preview(true, false);
            preview.NeitherName = Preview(false, false);
            return preview;
        }

        /// <summary>
        /// The empty defaults are what the early returns in BuildExamplePreview show.
        /// </summary>
        private sealed class ExamplePreview
        {
            public string CompleteName { get; set; } = "";
            public string NoArrName { get; set; } = "";
            public string NoOrchName { get; set; } = "";
            public string NeitherName { get; set; } = "";
        }

        /// <summary>
        /// Both arrays are replaced whenever InitialiseExamplePlayer runs for an ensemble.
        /// </summary>
        private SectionModel[] _ensembleSections = Array.Empty<SectionModel>();
        private InstrumentAbbreviationModel[] _exampleAbbreviations = Array.Empty<InstrumentAbbreviationModel>();

        /// <summary>
        /// The section default instrument 3, doubled with the bass clarinet abbreviation. It is
        /// used only when a section offering that abbreviation exists.
        /// </summary>
        private static readonly PlayerSpec ClarinetExamplePart = new(
            new[] { InstrumentRef.SectionDefault(3), InstrumentRef.Abbreviation(BassClarinetAbbreviation) });

        private static readonly PlayerSpec OtherExamplePart = new(new[] { InstrumentRef.SectionDefault(3) });

        /// <summary>
        /// Chosen per ensemble by InitialiseExamplePlayer, and read by BuildExamplePreview.
        /// </summary>
        private PlayerSpec ExamplePlayerPart = ClarinetExamplePart;

        /// <summary>
        /// Prefers the first part section, by display index, that offers BCl, and otherwise the
        /// first part section with any abbreviation. With neither, the player is empty and the
        /// example names stay blank.
        /// </summary>
        private void InitialiseExamplePlayer(Guid ensembleId)
        {
            _ensembleSections = _sectionsService.GetSections(ensembleId).ToArray();
            var clarinetSection = ClarinetSection(_ensembleSections,
                id => _instrumentsService.GetAbbreviationsBySectionId(id).Select(a => a.Name));
            var exampleSection = clarinetSection
                ?? ExampleSection(_ensembleSections,
                    id => _instrumentsService.GetAbbreviationsBySectionId(id).Any());
            var part = clarinetSection is null ? OtherExamplePart : ClarinetExamplePart;
            var doublings = clarinetSection is null ? "" : "Bass Clarinet";
            if (exampleSection is null)
            {
                _exampleAbbreviations = Array.Empty<InstrumentAbbreviationModel>();
                ExamplePlayer = new PlayerModel();
                return;
            }

            _exampleAbbreviations = _instrumentsService
                .GetAbbreviationsBySectionId(exampleSection.Id).ToArray();
            // Sets four players and the doubling text on the section object used for the example
            // player.
            exampleSection.NumberOfPlayersInSection = 4;
            exampleSection.InstrumentDoublings = doublings;
            ExamplePlayerPart = part;
            ExamplePlayer = new PlayerModel(exampleSection, 9, 3);
        }

        /// <summary>
        /// Considers only sections without a role, lowest display index first, and needs an exact
        /// match with the constant. The lookup runs once for each candidate until one matches.
        /// </summary>
        public static SectionModel? ClarinetSection(
            IEnumerable<SectionModel> ensembleSections,
            Func<Guid, IEnumerable<string>> abbreviations) =>
            ensembleSections
                .Where(s => s.Role == SectionRole.None)
                .OrderBy(s => s.SectionDisplayIndex)
                .FirstOrDefault(s => abbreviations(s.Id).Contains(BassClarinetAbbreviation));

        /// <summary>
        /// Follows the same order as ClarinetSection, but accepts any section for which
        /// hasInstruments returns true.
        /// </summary>
        public static SectionModel? ExampleSection(
            IEnumerable<SectionModel> ensembleSections, Func<Guid, bool> hasInstruments) =>
            ensembleSections
                .Where(s => s.Role == SectionRole.None)
                .OrderBy(s => s.SectionDisplayIndex)
                .FirstOrDefault(s => hasInstruments(s.Id));

        /// <summary>
        /// Disposing the four property helpers ends their subscriptions to the shared preview
        /// stream. The injected section naming groups view model is disposed here as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _exampleText.Dispose();
                _exampleNoArrText.Dispose();
                _exampleNoOrchText.Dispose();
                _exampleNoArrOrchText.Dispose();
                SectionNamingGroups.Dispose();
                _ensemblesSubscription?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
