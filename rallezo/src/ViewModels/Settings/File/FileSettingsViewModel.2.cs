/*
 * Backs the file-naming settings tab. It loads the naming settings and the in-use and not-in-use
 * file name component lists from the settings and component services, lets the user add, remove
 * and reorder components, and saves everything back. The model collections hold the state, and
 * DynamicData bindings mirror each one into a read-only collection of FileNameComponentViewModel,
 * so commands edit the model lists and then find the mirrored view models by index or reference.
 * Reactive pipelines rebuild four component strings when the in-use list changes, then combine
 * them with the labels, the example player's numbers and the number settings to render four
 * example file names. InitialiseAsync fills the example work and player and reads the settings
 * that drive those previews.
 */
#region

using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using DynamicData;
using DynamicData.Binding;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;
using rallezo.Services.Settings.Models;
using ReactiveUI;
using Projektanker.Icons.Avalonia;
using FileNameComponentModel = rallezo.Services.FileNaming.Models.FileNameComponentModel;
using SectionModel = rallezo.Services.InstrumentsAndSections.Models.SectionModel;

#endregion

namespace rallezo.ViewModels.Settings.File;

public partial class FileSettingsViewModel : SettingsTabViewModelBase
{
    #region Fields

    /// <summary>
    /// Injected collaborators: the settings and component services read and write the stored
    /// values, the instruments and sections services supply the example player's data, and the file
    /// service builds and renders the example names.
    /// </summary>
    private readonly ISettingsService _settingsService;
    private readonly IInstrumentsService _instrumentsService;
    private readonly ISectionsService _sectionsService;
    private readonly IFileNameComponentService _fileNameComponentService;
    private readonly IFileService _fileService;

    #endregion

    #region IReactiveObject Fields

    /// <summary>
    /// Label components whose display text goes into the example names and is watched by the
    /// preview pipeline; both start as blank models until InitialiseAsync reads them from settings.
    /// </summary>
    private FileNameComponentModel _arrText;
    private FileNameComponentModel _orchText;
    private FileNameNumberStyle _sectionNumberStyle;
    private FileNameNumberStyle _playerWithinOrchestraNumberStyle;
    private FileNameNumberStyle _playerWithinSectionNumberStyle;

    private int _playerWithinOrchestraNumberStartNumber;

    private bool _useRomanPartNumbers;

    /// <summary>
    /// Mirror of _inUseFileNameComponents filled by the Bind in the constructor; its order matches
    /// the model list, which the add and move methods rely on when they turn a selected view model
    /// into a model index.
    /// </summary>
    private ReadOnlyObservableCollection<FileNameComponentViewModel> _inUseFileNameComponentViewModels;

    private ObservableCollection<FileNameComponentModel> _inUseFileNameComponents;
    private FileNameComponentViewModel _selectedInUseFileNameComponentViewModel;

    private ReadOnlyObservableCollection<FileNameComponentViewModel> _notInUseFileNameComponentViewModels;

    private ObservableCollection<FileNameComponentModel> _notInUseFileNameComponents;

    private ReadOnlyObservableCollection<FileNameComponentViewModel> _punctuationViewModels;

    private ObservableCollection<FileNameComponentModel> _punctuations;

    private WorkModel _exampleWork;
    /// <summary>
    /// Example player that InitialiseExamplePlayer edits in place; its section and player numbers
    /// feed the preview pipeline through nested property paths.
    /// </summary>
    private PlayerModel _examplePlayer = new PlayerModel();

    /// <summary>
    /// Both start as empty strings and keep that value until InitialiseAsync reads the stored ones,
    /// so any preview rendered before then uses empty text here.
    /// </summary>
    private string _doublingText = string.Empty;
    private string _instrumentAndNumberSeparator = string.Empty;

    /// <summary>
    /// Starts as null and is read last in InitialiseAsync, after the first example player refresh
    /// has already passed it to SetPartAbbreviationsAndInstruments.
    /// </summary>
    private string _overdubAbbreviation;

    #endregion

    #region Constructors

    /// <summary>
    /// Sets up all reactive pipelines before any data is loaded, so the property sets in
    /// InitialiseAsync flow straight into the previews and command states; the collections start
    /// empty and the label models start as blank instances.
    /// </summary>
    public FileSettingsViewModel(
        ISettingsService settingsService, IInstrumentsService instrumentsService, ISectionsService sectionsService,
        IFileNameComponentService fileNameComponentService, IFileService fileService, TranslationSource translationSource)
            : base(translationSource, "FileSettings", "FileSettingsToolTip")
    {
        _icon = "cus-name-files";
        _settingsService = settingsService;
        _instrumentsService = instrumentsService;
        _sectionsService = sectionsService;
        _fileNameComponentService = fileNameComponentService;
        _fileService = fileService;

        _examplePlayer = new PlayerModel();
        _exampleWork = new WorkModel();

        _punctuations = new ObservableCollection<FileNameComponentModel>();
        _inUseFileNameComponents = new ObservableCollection<FileNameComponentModel>();
        _notInUseFileNameComponents = new ObservableCollection<FileNameComponentModel>();
        _arrText = new FileNameComponentModel();
        _orchText = new FileNameComponentModel();


        // ObservableCollection raises a property change for Count, so this re-evaluates on each
        // add or remove: a count of 0 gives false, any higher count gives true.
        InUseFileNameComponentsVisible = this
            .WhenAnyValue(x => x.InUseFileNameComponents.Count)
            .Select(x => x > 0);

        NotInUseFileNameComponentsVisible = this
            .WhenAnyValue(x => x.NotInUseFileNameComponents.Count)
            .Select(x => x > 0);


        // Each component string is rebuilt when the list instance is replaced or its Count
        // changes; a move does RemoveAt then Insert, so Count changes twice and a reorder also
        // triggers two rebuilds.
        _exampleComponent = this
            .WhenAnyValue(x => x.InUseFileNameComponents, x => x.InUseFileNameComponents.Count)
            .Select(BuildExampleComponent)
            .ToProperty(this, x => x.ExampleComponent);

        _exampleNoArrComponent = this
            .WhenAnyValue(x => x.InUseFileNameComponents, x => x.InUseFileNameComponents.Count)
            .Select(BuildExampleNoArrComponent)
            .ToProperty(this, x => x.ExampleNoArrComponent);

        _exampleNoOrchComponent = this
            .WhenAnyValue(x => x.InUseFileNameComponents, x => x.InUseFileNameComponents.Count)
            .Select(BuildExampleNoOrchComponent)
            .ToProperty(this, x => x.ExampleNoOrchComponent);
        _exampleNoArrOrchComponent = this
            .WhenAnyValue(x => x.InUseFileNameComponents, x => x.InUseFileNameComponents.Count)
            .Select(BuildExampleNoArrOrchComponent)
            .ToProperty(this, x => x.ExampleNoArrOrchComponent);


        // Number styles, doubling text, separator and Roman flag; the last three also shape the
        // part abbreviations that InitialiseExamplePlayer recomputes on each ExampleText render.
        IObservable<(FileNameNumberStyle, FileNameNumberStyle, FileNameNumberStyle, string, string, bool)> numSty =
            this.WhenAnyValue(x => x.SectionNumberStyle, x => x.PlayerWithinOrchestraNumberStyle,
                                      x => x.PlayerWithinSectionNumberStyle, x => x.DoublingText,
                                      x => x.InstrumentAndNumberSeparator, x => x.UseRomanPartNumbers);

        IObservable<(string, string, string, string)> exComps =
            this.WhenAnyValue(x => x.ExampleComponent, x => x.ExampleNoArrComponent, x => x.ExampleNoOrchComponent,
                                  x => x.ExampleNoArrOrchComponent);

        // Watches nested paths, so replacing ArrText or OrchText, editing their DisplayText, or
        // changing the example player's numbers all re-render; the null-forgiving operators only
        // affect nullable warnings.
        IObservable<(string, string, string, string, string)> arrOrchText =
            this.WhenAnyValue(x => x.ArrText.DisplayText!, x => x.OrchText.DisplayText!,
                                  x => x.ExamplePlayer.Section.SectionWithinOrchestraNumber,
                                  x => x.ExamplePlayer.PlayerWithinOrchestraNumber,
                                  x => x.ExamplePlayer.PlayerWithinSectionNumber);

        // CombineLatest emits nothing until every source has emitted once, then emits on any
        // change; the selectors below ignore the tuple and read the current property values
        // directly.
        IObservable<((string, string, string, string), (string, string, string, string, string), (FileNameNumberStyle,
                FileNameNumberStyle, FileNameNumberStyle, string, string, bool))> all = exComps.CombineLatest(arrOrchText)
            .CombineLatest(numSty);

        // Each emission becomes a deferred async call, and Concat below subscribes to them in
        // order, so results arrive in the order the changes happened.
        _exampleText =
            all.Select(x => Observable.FromAsync(async () =>
                       {
                           // The refresh is awaited, one pass at a time, before ReplaceComponents
                           // runs. This refreshes the player's part abbreviations with the current
                           // doubling text, separator and Roman setting.
                           await InitialiseExamplePlayer();
                           return _fileService.ReplaceComponents(ExampleComponent, ExampleWork,
                                                                 ExamplePlayer,
                                                                 ArrText, OrchText,
                                                                 SectionNumberStyle,
                                                                 PlayerWithinOrchestraNumberStyle,
                                                                 PlayerWithinSectionNumberStyle);
                       }))
                .Concat()
                .ToProperty(this, x => x.ExampleText);

        // The other three examples render synchronously on the same emissions, using whatever part
        // abbreviations the example player holds at that moment.
        _exampleNoArrText =
            all.Select(x => _fileService.ReplaceComponents(ExampleNoArrComponent, ExampleWork, ExamplePlayer,
                                                           ArrText, OrchText,
                                                           SectionNumberStyle,
                                                           PlayerWithinOrchestraNumberStyle,
                                                           PlayerWithinSectionNumberStyle))
                .ToProperty(this, x => x.ExampleNoArrText);

        _exampleNoOrchText =
            all.Select(x => _fileService.ReplaceComponents(ExampleNoOrchComponent, ExampleWork, ExamplePlayer,
                                                           ArrText, OrchText,
                                                           SectionNumberStyle,
                                                           PlayerWithinOrchestraNumberStyle,
                                                           PlayerWithinSectionNumberStyle))
                .ToProperty(this, x => x.ExampleNoOrchText);

        _exampleNoArrOrchText =
            all.Select(x => _fileService.ReplaceComponents(ExampleNoArrOrchComponent, ExampleWork, ExamplePlayer,
                                                           ArrText, OrchText,
                                                           SectionNumberStyle,
                                                           PlayerWithinOrchestraNumberStyle,
                                                           PlayerWithinSectionNumberStyle))
                .ToProperty(this, x => x.ExampleNoArrOrchText);

        // Transform creates one FileNameComponentViewModel per added model, so an Insert into the
        // model list produces a fresh view model at the same index in the mirror.
        InUseFileNameComponents
            .ToObservableChangeSet()
            .Transform(fnc => new FileNameComponentViewModel(_translationSource, fnc))
            .Bind(out _inUseFileNameComponentViewModels)
            .Subscribe();

        NotInUseFileNameComponents
            .ToObservableChangeSet()
            .Transform(fnc => new FileNameComponentViewModel(_translationSource, fnc))
            .Bind(out _notInUseFileNameComponentViewModels)
            .Subscribe();

        Punctuations
            .ToObservableChangeSet()
            .Transform(fnc => new FileNameComponentViewModel(_translationSource, fnc))
            .Bind(out _punctuationViewModels)
            .Subscribe();

        // Re-evaluated when the list instance, its Count or the selection changes; the selector
        // ignores the emitted tuple and queries current state through CanMoveLeftImpl.
        CanMoveLeft = this
            .WhenAnyValue(x => x.InUseFileNameComponents,
                          x => x.InUseFileNameComponents.Count,
                          x => x.SelectedInUseFileNameComponentViewModel)
            .Select(_ => CanMoveLeftImpl());

        CanMoveRight = this
            .WhenAnyValue(x => x.InUseFileNameComponents,
                          x => x.InUseFileNameComponents.Count,
                          x => x.SelectedInUseFileNameComponentViewModel)
            .Select(_ => CanMoveRightImpl());

        // The add commands take a view model from a bound list while remove takes the model
        // itself; the move commands are enabled only while their CanMove observable is true.
        AddComponentCommand = ReactiveCommand.Create<FileNameComponentViewModel>(AddComponent);
        RemoveComponentCommand = ReactiveCommand.Create<FileNameComponentModel>(RemoveComponent);
        AddPunctuationCommand = ReactiveCommand.Create<FileNameComponentViewModel>(AddPunctuation);

        MoveLeftCommand = ReactiveCommand.Create(MoveLeft, CanMoveLeft);
        MoveRightCommand = ReactiveCommand.Create(MoveRight, CanMoveRight);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Order matters: the example player is built before DoublingText, the separator, the Roman
    /// flag and the overdub text are read, so its first abbreviations use the initial field values;
    /// setting DoublingText, the separator and the Roman flag below fires the ExampleText pipeline,
    /// which rebuilds them. Each property set re-renders the previews as values arrive.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        InitialisePunctuation();
        await InitialiseExamplePlayer();
        InitialiseExampleWork();

        SectionNumberStyle =
            await _settingsService.ReadSettingAsync<FileNameNumberStyle>("FileSettings.SectionNumberStyle");
        PlayerWithinOrchestraNumberStyle =
            await _settingsService.ReadSettingAsync<FileNameNumberStyle>(
                "FileSettings.PlayerWithinOrchestraNumberStyle");
        PlayerWithinSectionNumberStyle =
            await _settingsService.ReadSettingAsync<FileNameNumberStyle>("FileSettings.PlayerWithinSectionNumberStyle");

        ArrText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.ArrText");
        OrchText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.OrchText");

        // Clear then AddRange keeps the same collection instances, so the DynamicData bindings
        // made in the constructor stay attached; assigning new collections would leave the mirrors
        // on the old ones.
        IEnumerable<FileNameComponentModel> inUse = await _fileNameComponentService.GetInUseFileNameComponents();
        InUseFileNameComponents.Clear();
        InUseFileNameComponents.AddRange(inUse);

        IEnumerable<FileNameComponentModel> notInUse = await _fileNameComponentService.GetNotInUseFileNameComponents();
        NotInUseFileNameComponents.Clear();
        NotInUseFileNameComponents.AddRange(notInUse);

        DoublingText =
            await _settingsService.ReadSettingAsync<string>("FileSettings.DoublingText");
        InstrumentAndNumberSeparator =
            await _settingsService.ReadSettingAsync<string>("FileSettings.InstrumentAndNumberSeparator");
        PlayerWithinOrchestraNumberStartNumber =
            await _settingsService.ReadSettingAsync<int>("FileSettings.PlayerWithinOrchestraNumberStartNumber");
        UseRomanPartNumbers =
            await _settingsService.ReadSettingAsync<bool>("FileSettings.UseRomanPartNumbers");
        OverdubAbbreviation =
            await _settingsService.ReadSettingAsync<string>("FileSettings.OverdubAbbreviation");
    }

    /// <summary>
    /// Saves the component lists first, then each setting under the same key that InitialiseAsync
    /// reads it from.
    /// </summary>
    public override async Task SaveData()
    {
        await _fileNameComponentService.SaveFileNameComponents(InUseFileNameComponents, NotInUseFileNameComponents);

        await _settingsService.UpdateSettingAsync("FileSettings.SectionNumberStyle", SectionNumberStyle);
        await _settingsService.UpdateSettingAsync("FileSettings.PlayerWithinOrchestraNumberStyle",
                                                  PlayerWithinOrchestraNumberStyle);
        await _settingsService.UpdateSettingAsync("FileSettings.PlayerWithinSectionNumberStyle",
                                                  PlayerWithinSectionNumberStyle);

        await _settingsService.UpdateSettingAsync("FileSettings.ArrText", ArrText);
        await _settingsService.UpdateSettingAsync("FileSettings.OrchText", OrchText);

        await _settingsService.UpdateSettingAsync("FileSettings.DoublingText", DoublingText);
        await _settingsService.UpdateSettingAsync("FileSettings.InstrumentAndNumberSeparator",
                                                  InstrumentAndNumberSeparator);
        await _settingsService.UpdateSettingAsync("FileSettings.PlayerWithinOrchestraNumberStartNumber",
                                                  PlayerWithinOrchestraNumberStartNumber);
        await _settingsService.UpdateSettingAsync("FileSettings.UseRomanPartNumbers",
                                                  UseRomanPartNumbers);
        await _settingsService.UpdateSettingAsync(
            "FileSettings.OverdubAbbreviation", OverdubAbbreviation);
    }

    /// <summary>
    /// The four builders differ only in the ArrOrch value they pass; the int in the tuple is the
    /// Count that triggered the rebuild and goes unused, while ArrText and OrchText are read at
    /// call time.
    /// </summary>
    private string BuildExampleComponent((ObservableCollection<FileNameComponentModel>, int) f)
    {
        return _fileService.BuildComponentString(f.Item1, ArrOrch.Default, ArrText, OrchText);
    }

    private string BuildExampleNoArrComponent((ObservableCollection<FileNameComponentModel>, int) f)
    {
        return _fileService.BuildComponentString(f.Item1, ArrOrch.Arrangement, ArrText, OrchText);
    }

    private string BuildExampleNoOrchComponent((ObservableCollection<FileNameComponentModel>, int) f)
    {
        return _fileService.BuildComponentString(f.Item1, ArrOrch.Orchestration, ArrText, OrchText);
    }

    private string BuildExampleNoArrOrchComponent((ObservableCollection<FileNameComponentModel>, int) f)
    {
        return _fileService.BuildComponentString(f.Item1, ArrOrch.Both, ArrText, OrchText);
    }

    /// <summary>
    /// Fixed sample work that gives the previews values for the work-level fields; it is never
    /// saved.
    /// </summary>
    private void InitialiseExampleWork()
    {
        ExampleWork = new WorkModel
        {
            Title = "The Nutcracker Suite",
            ComposerFirstName = "Duke",
            ComposerLastName = "Ellington",
            ArrangerFirstName = "Billy",
            ArrangerLastName = "Strayhorn",
            OrchestratorFirstName = "Maurice",
            OrchestratorLastName = "Peress",
            Edition = "G. Schirmer Inc.",
            OrchLabel = "Orch",
            ArrLabel = "Arr",
            WorkNumber = "05",
            Season = "2025 Season",
            Series = "Subscription"
        };
    }

    /// <summary>
    /// Loads the clarinet section and its abbreviations, then sets up the example player with a
    /// four-player section, orchestra index 9, section index 3 and a doubling, before
    /// SetPartAbbreviationsAndInstruments applies the current doubling text, separator, Roman flag,
    /// overdub text and culture to the part string.
    /// </summary>
    private async Task InitialiseExamplePlayer()
    {
        IEnumerable<InstrumentAbbreviationModel> abbreviations =
            _instrumentsService.GetAbbreviationsBySectionId(Sections.ClarinetSectionId);

        SectionModel? section = await _sectionsService.GetSection(Sections.ClarinetSectionId);

        // A missing section is reported through the notifier and the player is left as it was, so
        // the previews keep whatever section it already had.
        if (section == null)
        {
            ArgumentNullException exception = new("Could not find clarinet section in db");
            await Notifier.NotifyGenericErrors(_translationSource, exception);
            return;
        }

        // The section is assigned first and then edited through the player, so the player count
        // and doublings are set on that same fetched object.
        ExamplePlayer.Section = section;
        ExamplePlayer.Section.NumberOfPlayersInSection = 4;
        ExamplePlayer.PlayerWithinOrchestraIndex = 9;
        ExamplePlayer.PlayerWithinSectionIndex = 3;
        ExamplePlayer.Section.InstrumentDoublings = "Bass Clarinet";
        ExamplePlayer.SetPartAbbreviationsAndInstruments("3/BCl", abbreviations, DoublingText,
                                                         InstrumentAndNumberSeparator, UseRomanPartNumbers,
                                                         OverdubAbbreviation, _translationSource.CurrentCulture);
    }

    /// <summary>
    /// Clear and AddRange instead of a new collection, for the same binding reason as in
    /// InitialiseAsync.
    /// </summary>
    private void InitialisePunctuation()
    {
        ObservableCollection<FileNameComponentModel> pun = _fileService.GetPunctuation().ToObservableCollection();
        Punctuations.Clear();
        Punctuations.AddRange(pun);
    }

    #region AddComponentCommand

    public ReactiveCommand<FileNameComponentViewModel, Unit> AddComponentCommand { get; set; }

    /// <summary>
    /// Inserts right after the selection, or appends when nothing is selected; for example, with
    /// the selection at index 2 the model goes to index 3, because the mirror's index matches the
    /// model list.
    /// </summary>
    private void AddComponent(FileNameComponentViewModel componentToAdd)
    {
        if (SelectedInUseFileNameComponentViewModel == null)
        {
            InUseFileNameComponents.Add(componentToAdd.FileNameComponentModel);
        }
        else
        {
            int index = InUseFileNameComponentViewModels.IndexOf(SelectedInUseFileNameComponentViewModel);
            InUseFileNameComponents.Insert(index + 1, componentToAdd.FileNameComponentModel);
        }

        // Selects the view model the binding made for the added model, so a later IndexOf on it
        // finds its position.
        SelectedInUseFileNameComponentViewModel = InUseFileNameComponentViewModels.First(
            vm => ReferenceEquals(vm.FileNameComponentModel, componentToAdd.FileNameComponentModel));

        // Taking the model out of the available list means it appears in only one of the two lists
        // at a time.
        NotInUseFileNameComponents.Remove(componentToAdd.FileNameComponentModel);
    }

    #endregion

    #region RemoveComponentCommand

    public ReactiveCommand<FileNameComponentModel, Unit> RemoveComponentCommand { get; set; }

    /// <summary>
    /// Punctuation is simply dropped, because each use is a clone added by AddPunctuation; other
    /// components go back to the available list, which is re-sorted by display text.
    /// </summary>
    private void RemoveComponent(FileNameComponentModel componentToRemove)
    {
        InUseFileNameComponents.Remove(componentToRemove);

        if (!componentToRemove.IsPunctuation)
        {
            NotInUseFileNameComponents.Add(componentToRemove);
            NotInUseFileNameComponents.Sort((x, y) => string.Compare(x.DisplayText, y.DisplayText));
        }
    }

    #endregion

    #region AddPunctuationCommand

    public ReactiveCommand<FileNameComponentViewModel, Unit> AddPunctuationCommand { get; set; }

    /// <summary>
    /// Adds a clone so the palette entry stays in Punctuations and the same mark can be used more
    /// than once; the clone is then selected, so repeated adds chain left to right after it.
    /// </summary>
    private void AddPunctuation(FileNameComponentViewModel punctuationToAdd)
    {
        FileNameComponentViewModel cloneComponent = (FileNameComponentViewModel)punctuationToAdd.Clone();

        if (SelectedInUseFileNameComponentViewModel == null)
        {
            InUseFileNameComponents.Add(cloneComponent.FileNameComponentModel);
        }
        else
        {
            int index = InUseFileNameComponentViewModels.IndexOf(SelectedInUseFileNameComponentViewModel);
            InUseFileNameComponents.Insert(index + 1, cloneComponent.FileNameComponentModel);
        }

        SelectedInUseFileNameComponentViewModel = InUseFileNameComponentViewModels.First(
            vm => ReferenceEquals(vm.FileNameComponentModel, cloneComponent.FileNameComponentModel));
    }

    #endregion

    #region MoveLeftCommand

    public ReactiveCommand<Unit, Unit> MoveLeftCommand { get; set; }

    /// <summary>
    /// Moves the selection one place left: with four items and the selection at index 2, the model
    /// is removed and reinserted at index 1; Insert creates a new view model in the mirror, so the
    /// selection is reassigned from the mirror at the new index.
    /// </summary>
    private void MoveLeft()
    {
        if (InUseFileNameComponentViewModels.Count <= 1)
        {
            return;
        }

        if (SelectedInUseFileNameComponentViewModel == null)
        {
            return;
        }

        int index = InUseFileNameComponentViewModels.IndexOf(SelectedInUseFileNameComponentViewModel);

        if (index == -1)
        {
            return;
        }

        int newIndex = index - 1;

        if (newIndex < 0)
        {
            return;
        }

        // Captured before the removal so the model can be reinserted even if the bound selection
        // changes when its view model leaves the mirror.
        FileNameComponentViewModel cop = SelectedInUseFileNameComponentViewModel;

        InUseFileNameComponents.RemoveAt(index);
        InUseFileNameComponents.Insert(newIndex, cop.FileNameComponentModel);

        SelectedInUseFileNameComponentViewModel = InUseFileNameComponentViewModels.ElementAt(newIndex);
    }

    #endregion

    #region MoveRightCommand

    public ReactiveCommand<Unit, Unit> MoveRightCommand { get; set; }

    /// <summary>
    /// Same steps as MoveLeft towards the right: with four items, index 3 gives newIndex 4, which
    /// is out of range, so nothing moves; otherwise remove and reinsert at index+1 swaps with the
    /// right-hand neighbour.
    /// </summary>
    private void MoveRight()
    {
        if (InUseFileNameComponentViewModels.Count <= 1)
        {
            return;
        }

        if (SelectedInUseFileNameComponentViewModel == null)
        {
            return;
        }

        int index = InUseFileNameComponentViewModels.IndexOf(SelectedInUseFileNameComponentViewModel);

        if (index == -1)
        {
            return;
        }

        int newIndex = index + 1;

        if (newIndex >= InUseFileNameComponentViewModels.Count)
        {
            return;
        }

        FileNameComponentViewModel cop = SelectedInUseFileNameComponentViewModel;

        InUseFileNameComponents.RemoveAt(index);
        InUseFileNameComponents.Insert(newIndex, cop.FileNameComponentModel);

        SelectedInUseFileNameComponentViewModel = InUseFileNameComponentViewModels.ElementAt(newIndex);
    }

    #endregion

    /// <summary>
    /// Same checks as MoveLeft without side effects; with three items, a selection at index 0 gives
    /// false and at index 1 gives true, and a selected view model no longer in the mirror gives -1
    /// and false.
    /// </summary>
    private bool CanMoveLeftImpl()
    {
        if (InUseFileNameComponentViewModels.Count <= 1)
        {
            return false;
        }

        if (SelectedInUseFileNameComponentViewModel == null)
        {
            return false;
        }

        int index = InUseFileNameComponentViewModels.IndexOf(SelectedInUseFileNameComponentViewModel);

        if (index == -1)
        {
            return false;
        }

        int newIndex = index - 1;

        return newIndex >= 0;
    }

    /// <summary>
    /// With three items, index 2 gives newIndex 3, which is not below Count, so the result is
    /// false; index 1 gives 2 and true.
    /// </summary>
    private bool CanMoveRightImpl()
    {
        if (InUseFileNameComponentViewModels.Count <= 1)
        {
            return false;
        }

        if (SelectedInUseFileNameComponentViewModel == null)
        {
            return false;
        }

        int index = InUseFileNameComponentViewModels.IndexOf(SelectedInUseFileNameComponentViewModel);

        if (index == -1)
        {
            return false;
        }

        int newIndex = index + 1;

        return newIndex < InUseFileNameComponentViewModels.Count;
    }

    #region MoveLeftIcon and MoveRightIcon

    /// <summary>
    /// Icon keys resolved through the icon provider; each read of the getters below looks the path
    /// up again.
    /// </summary>
    private string _moveLeftIcon = "mdi-chevron-left";
    private string _moveRightIcon = "mdi-chevron-right";

    public string MoveLeftIcon => IconProvider.Current.GetIcon(_moveLeftIcon).Path;

    public string MoveRightIcon => IconProvider.Current.GetIcon(_moveRightIcon).Path;

    #endregion

    #endregion
}
