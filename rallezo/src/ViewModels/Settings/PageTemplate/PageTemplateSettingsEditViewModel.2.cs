/*
 * Drives the dialog for creating or editing a single canvas page template, behind a live preview
 * built from demo files. Create or Edit fills the template fields and the type list, then
 * initialises the shared editor, then loads preview files into the files context. Only after the
 * preview files are loaded does Edit turn the template's stored objects into canvas objects,
 * because each one is built from the current page number, page count and file name. Page
 * navigation, file deletion and factory reset run as reactive commands whose enabled state comes
 * from the files context and the editor. OK packs the edited state back into a new template model.
 */
using DynamicData;
using rallezo.Context;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Navigation;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;

namespace rallezo.ViewModels.Settings.PageTemplate;

public class PageTemplateSettingsEditViewModel : NavigationViewModelBase, IContainsFiles, IActivatableViewModel
{
    /// <summary>
    /// The injected editor view model is stored before the reset pipeline below reads the
    /// EditorViewModel property, so CommandsEnabled is taken from this instance rather than from a
    /// null field.
    /// </summary>
    public PageTemplateSettingsEditViewModel(
        IFilesContext filesContext,
        EditorViewModel editorViewModel,
        IServiceProvider serviceProvider,
        IFileService fileService,
        IPdfDrawingService pdfService,
        IEditorService editorService,
        ISettingsService settingsService,
        IPdfDocumentService pdfDocumentService,
        IPdfInitialisationService initialisationService,
        TranslationSource translationSource)
    {
        _filesContext = filesContext;
        _editorViewModel = editorViewModel;

        OKCommand = ReactiveCommand.Create(OK);
        CancelCommand = ReactiveCommand.Create(Cancel);
        _serviceProvider = serviceProvider;
        _fileService = fileService;
        _pdfService = pdfService;
        _editorService = editorService;
        _settingsService = settingsService;
        _pdfDocumentService = pdfDocumentService;
        _initialisationService = initialisationService;
        _translationSource = translationSource;

        HasFilesObservable = this.WhenAnyValue(vm => vm.FilesContext.Files.Count).Select(count => count > 0);
        FilesEmptyObservable = this.WhenAnyValue(vm => vm.FilesContext.Files.Count).Select(count => count == 0);

        HasSelectedFileObservable = this.WhenAnyValue(x => x.FilesContext.SelectedFile).Select(f => f is not null);
        HasNoSelectedFileObservable = this.WhenAnyValue(x => x.FilesContext.SelectedFile).Select(f => f is null);

        // With 3 pages, PageNumber 2 gives true and PageNumber 3 gives false. With no selected
        // file, both this and the previous-page observable are false.
        CanMoveNextObservable = this.WhenAnyValue(x => x.FilesContext.SelectedFile, x => x.FilesContext.PageNumber)
            .Select(x => x.Item1 is not null && x.Item2 < x.Item1.NumPages);
        CanMovePreviousObservable = this.WhenAnyValue(x => x.FilesContext.SelectedFile, x => x.FilesContext.PageNumber)
            .Select(x => x.Item1 is not null && x.Item2 > 1);

        CanResetToFactoryDefault = this.WhenAnyValue(x => x.IsMandatory);

        // Reset is enabled only while the template is mandatory and the editor allows commands.
        // DistinctUntilChanged stops repeated equal values from re-raising the command's
        // can-execute.
        var resetEnabled =
            CanResetToFactoryDefault
                .CombineLatest(
                    EditorViewModel.CommandsEnabled,
                    (canReset, commandsEnabled) => canReset && commandsEnabled)
                .DistinctUntilChanged();

        DeleteFileCommand = ReactiveCommand.Create<FileModel>(DeleteFile);
        // Enablement follows the CanDeleteSelectedFile property rather than whether a file is
        // selected.
        DeleteSelectedFileCommand =
            ReactiveCommand.Create(
                DeleteSelectedFile,
                this.WhenAnyValue(vm => vm.CanDeleteSelectedFile));

        ClearFilesCommand = ReactiveCommand.Create(ClearFiles, HasFilesObservable);

        SelectAllCommand = ReactiveCommand.Create<bool>(SelectAll);
        ResetToFactoryDefaultCommand = ReactiveCommand.Create(ResetToFactoryDefault, resetEnabled);

        NextPageCommand = ReactiveCommand.Create(NextPage, CanMoveNextObservable);
        PreviousPageCommand = ReactiveCommand.Create(PreviousPage, CanMovePreviousObservable);
    }
    private EditorViewModel _editorViewModel;
    public EditorViewModel EditorViewModel
    {
        get => _editorViewModel;
        set => this.RaiseAndSetIfChanged(ref _editorViewModel, value);
    }

    private readonly IServiceProvider _serviceProvider;
    private readonly IFileService _fileService;
    private readonly IPdfDrawingService _pdfService;
    private readonly IEditorService _editorService;
    private readonly ISettingsService _settingsService;
    private readonly IPdfDocumentService _pdfDocumentService;
    private readonly IPdfInitialisationService _initialisationService;
    private readonly TranslationSource _translationSource;
    private bool _isMandatory;

    /// <summary>
    /// Sets up a blank new template with a fresh Id, in use, editable and of page type, with no
    /// template type. Type is set to Page just above, so this call always takes the blank-demo-file
    /// branch.
    /// </summary>
    public async Task Create()
    {
        Title = _translationSource["SettingsNewTemplate"];
        Id = Guid.NewGuid();
        DisplayName = "";
        DisplayIndex = 0;
        IsMandatory = false;
        IsInUse = true;
        CanAddRemoveObjects = true;
        IsEditable = true;
        Type = PageType.Page;

        // The "None" entry carries Guid.Empty and is added first, so this First call finds it.
        await InitialiseTemplateTypes();
        TemplateType = TemplateTypes.First(tt => tt.Id == Guid.Empty);

        await _editorViewModel.InitialiseAsync();
        if (Type == PageType.File)
            await LoadDemoFiles();
        else
            await LoadBlankDemoFile();
    }

    /// <summary>
    /// The editor must be initialised and the preview file loaded before the stored canvas objects
    /// are rebuilt, because FromModel takes the editor's canvas size and the selected file's page
    /// data.
    /// </summary>
    public async Task Edit(CanvasTemplateModel template)
    {
        Title = _translationSource["SettingsEditTemplate"];
        Id = template.Id;
        DisplayName = template.DisplayName;
        DisplayIndex = template.DisplayIndex;
        IsMandatory = template.IsMandatory;
        IsInUse = template.IsInUse;
        CanAddRemoveObjects = template.CanAddRemoveObjects;
        IsEditable = template.IsEditable;
        Type = template.Type;

        await InitialiseTemplateTypes();

        // A template without a type is mapped to the Guid.Empty "None" entry. OK maps that entry
        // back to null, so an untyped template stays untyped after a round trip. If the stored
        // type's Id is not in the loaded list, First throws InvalidOperationException.
        var templateTypeId = template.TemplateType == null ? Guid.Empty : template.TemplateType.Id;
        TemplateType = TemplateTypes.First(tt => tt.Id == templateTypeId);

        await _editorViewModel.InitialiseAsync();

        // The template's add/remove permission also decides whether objects can be deleted in the
        // editor.
        _editorViewModel.CanvasContext.CanDeleteCanvasObjects = template.CanAddRemoveObjects;
        if (Type == PageType.File)
            await LoadDemoFiles();
        else
            await LoadBlankDemoFile();

        // With no selected file, the page count passes as 0 and the file name as null. The last
        // boolean tells FromModel whether this is a page template.
        var canvasObjects = template.CanvasObjects.Select(co =>
            (ICanvasObject)CanvasObject.FromModel(
                co,
                _serviceProvider,
                _editorViewModel.CanvasWidth,
                _editorViewModel.CanvasHeight,
                FilesContext.PageNumber,
                FilesContext.SelectedFile?.NumPages ?? 0,
                Type == PageType.Page,
                FilesContext.SelectedFile?.FullFileName));

        _editorViewModel.AddCanvasObjects(canvasObjects);
    }

    /// <summary>
    /// Prepends a "None" entry with Guid.Empty ahead of the service's types, so the picker can
    /// express having no template type.
    /// </summary>
    private async Task InitialiseTemplateTypes()
    {
        var templateTypes = await _editorService.GetCanvasTemplateTypesAsync();
        TemplateTypes.Add(new CanvasTemplateTypeModel { Id = Guid.Empty, Name = _translationSource["None"] });
        TemplateTypes.AddRange(templateTypes);
    }

    /// <summary>
    /// Loads every file in the application's Assets/DemoFiles folder as a demo file and selects the
    /// first one in the order Directory.GetFiles returns them. A missing folder makes GetFiles
    /// throw, and an empty folder leaves nothing selected.
    /// </summary>
    private async Task LoadDemoFiles()
    {
        var demoFiles = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets", "DemoFiles"));
        var firstFile = true;
        foreach (var fullFileName in demoFiles)
        {
            FileModel fileModel;
            // The extension check is lower-cased, so ".PDF" also gets a PDFFileModel.
            if (Path.GetExtension(fullFileName).ToLower().Equals(".pdf"))
            {
                fileModel = new PDFFileModel(fullFileName);
                // Page initialisation runs on a thread pool thread and is awaited before the file
                // is added to the shared Files collection.
                await Task.Run(() => { _initialisationService.InitialisePages(fileModel); });
                FilesContext.Files.Add(fileModel);
            }
            else
            {
                fileModel = new FileModel(fullFileName);
                await Task.Run(() => { _initialisationService.InitialisePages(fileModel); });
                FilesContext.Files.Add(fileModel);
            }

            // The demo flag and properties are set after the file has already been added to Files.
            fileModel.IsDemoFile = true;
            await _fileService.PopulatePropertiesAndSetPrintDefaultsAsync(fileModel);

            if (firstFile)
            {
                FilesContext.SelectedFile = fileModel;
                firstFile = false;
            }
        }
    }

    /// <summary>
    /// Builds a single blank-page file at a fixed size and attaches sample work details and part
    /// names, so that text fields in the template preview have values to show. The arranger and
    /// orchestrator labels come from saved file-naming settings, and a null DisplayText becomes an
    /// empty label.
    /// </summary>
    private async Task LoadBlankDemoFile()
    {
        var fileModel = _pdfDocumentService.CreateNewFileWithBlankPage(Paths.BlankPage, 705.6, 1000.8000000000001);
        var arrangerText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.ArrText");
        var orchestratorText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.OrchText");
        var workDetails = new WorkModel
        {
            Title = "The Nutcracker Suite",
            ComposerFirstName = "Duke",
            ComposerLastName = "Ellington",
            ArrangerFirstName = "Billy",
            ArrangerLastName = "Strayhorn",
            OrchestratorFirstName = "Maurice",
            OrchestratorLastName = "Peress",
            Edition = "G. Schirmer Inc.",
            ArrLabel = arrangerText.DisplayText ?? "",
            OrchLabel = orchestratorText.DisplayText ?? "",
            HasOrchestrator = Orchestrator.Orchestrator,
            HasArranger = Arranger.Arranger,
            WorkNumber = "12",
            Season = "2025 Season",
            Series = "Subscription Series"
        };
        fileModel.PartInstruments = "Flute II & Piccolo";
        fileModel.PartAbbreviations = "Fl II & Picc";
        fileModel.WorkDetails = workDetails;

        // The blank file is added and selected directly. It does not go through the page
        // initialisation or property population used for demo files from disk.
        FilesContext.Files.Add(fileModel);
        fileModel.IsDemoFile = true;
        FilesContext.SelectedFile = fileModel;
    }

    public Guid Id { get; set; }

    public int DisplayIndex { get; set; }

    private string _displayName = string.Empty;
    public string DisplayName
    {
        get => _displayName;
        set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    /// <summary>
    /// The reset command's enabled state is derived from this property.
    /// </summary>
    public bool IsMandatory
    {
        get => _isMandatory;
        set => this.RaiseAndSetIfChanged(ref _isMandatory, value);
    }

    public bool IsInUse { get; set; }
    public bool CanAddRemoveObjects { get; set; }
    public bool IsEditable { get; set; }

    private PageType _type;

    public PageType Type
    {
        get => _type;
        set => this.RaiseAndSetIfChanged(ref _type, value);
    }

    /// <summary>
    /// Filled by InitialiseTemplateTypes. The setter swaps the instance without raising a change
    /// notification.
    /// </summary>
    private ObservableCollection<CanvasTemplateTypeModel> _templateTypes = [];

    public ObservableCollection<CanvasTemplateTypeModel> TemplateTypes
    {
        get => _templateTypes;
        set => _templateTypes = value;
    }

    private CanvasTemplateTypeModel _templateType;

    public CanvasTemplateTypeModel TemplateType
    {
        get => _templateType;
        set => this.RaiseAndSetIfChanged(ref _templateType, value);
    }

    protected IFilesContext _filesContext;

    public IFilesContext FilesContext => _filesContext;

    private bool _allSelected;

    public bool AllChecked
    {
        get => _allSelected;
        set => this.RaiseAndSetIfChanged(ref _allSelected, value);
    }

    public ViewModelActivator Activator { get; } = new();

    private bool _canDeleteSelectedFile;

    public bool CanDeleteSelectedFile
    {
        get => _canDeleteSelectedFile;
        set => this.RaiseAndSetIfChanged(ref _canDeleteSelectedFile, value);
    }

    public IObservable<bool> HasFilesObservable { get; }
    public IObservable<bool> FilesEmptyObservable { get; }
    public IObservable<bool> HasSelectedFileObservable { get; set; }
    public IObservable<bool> HasNoSelectedFileObservable { get; set; }
    public IObservable<bool> CanMoveNextObservable { get; }
    public IObservable<bool> CanMovePreviousObservable { get; }
    public IObservable<bool> CanResetToFactoryDefault { get; }

    public ICommand DeleteFileCommand { get; set; }

    /// <summary>
    /// Removes the given file from Files. It does not clear SelectedFile if that file was selected.
    /// </summary>
    private void DeleteFile(FileModel fileToDelete)
    {
        FilesContext.Files.Remove(fileToDelete);
    }

    public ICommand DeleteSelectedFileCommand { get; }

    /// <summary>
    /// Does nothing when no file is selected. Otherwise it removes the selected file and then
    /// clears the selection so the preview does not keep pointing at a removed file.
    /// </summary>
    private void DeleteSelectedFile()
    {
        if (FilesContext.SelectedFile is null)
            return;
        FilesContext.Files.Remove(FilesContext.SelectedFile);
        FilesContext.SelectedFile = null;
    }

    public ICommand ClearFilesCommand { get; }

    /// <summary>
    /// Also unticks the select-all box, since nothing is left to select.
    /// </summary>
    protected virtual void ClearFiles()
    {
        FilesContext.Files.Clear();
        AllChecked = false;
    }

    public ICommand SelectAllCommand { get; set; }

    /// <summary>
    /// Sets the flag on each current file. AllChecked itself is not changed here.
    /// </summary>
    private void SelectAll(bool isChecked)
    {
        foreach (var file in FilesContext.Files)
        {
            file.IsSelected = isChecked;
        }
    }

    public ReactiveCommand<Unit, CanvasTemplateModel> OKCommand { get; set; }

    /// <summary>
    /// Builds a new model from the current field values and the editor's canvas object models. The
    /// "None" type with Guid.Empty is stored as null.
    /// </summary>
    private CanvasTemplateModel OK()
    {
        return new CanvasTemplateModel
        {
            Id = Id,
            DisplayIndex = DisplayIndex,
            DisplayName = DisplayName,
            IsMandatory = IsMandatory,
            IsInUse = IsInUse,
            CanAddRemoveObjects = CanAddRemoveObjects,
            IsEditable = IsEditable,
            Type = Type,
            CanvasObjects = _editorViewModel.CanvasObjectModels,
            TemplateType = TemplateType.Id==Guid.Empty?null:TemplateType
        };
    }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }

    /// <summary>
    /// Executing CancelCommand still emits a Unit to its subscribers, but it changes no state here.
    /// </summary>
    private void Cancel()
    {
    }

    public ICommand NextPageCommand { get; set; }

    /// <summary>
    /// Enforces the same bound as CanMoveNextObservable, so a direct call on the last page does
    /// nothing. The check uses PageNumber, while the step is applied to PageIndex.
    /// </summary>
    private void NextPage()
    {
        if (FilesContext.SelectedFile is null)
        {
            return;
        }

        if (FilesContext.PageNumber < FilesContext.SelectedFile.NumPages)
            FilesContext.PageIndex++;
    }

    public ICommand PreviousPageCommand { get; set; }

    /// <summary>
    /// Enforces the same bound as CanMovePreviousObservable, so a direct call on page 1 does
    /// nothing.
    /// </summary>
    private void PreviousPage()
    {
        if (FilesContext.SelectedFile is null)
        {
            return;
        }

        if (FilesContext.PageNumber > 1)
            FilesContext.PageIndex--;
    }

    public ICommand ResetToFactoryDefaultCommand { get; set; }

    /// <summary>
    /// Restores the factory display name and replaces all canvas objects with the factory ones for
    /// this Id, built for the current page and file. Other fields are left as they are.
    /// </summary>
    private void ResetToFactoryDefault()
    {
        var template = _editorService.GetFactoryDefaultCanvasTemplate(Id);
        DisplayName = template.DisplayName;
        var canvasObjects = template.CanvasObjects.Select(co =>
            (ICanvasObject)CanvasObject.FromModel(
                co,
                _serviceProvider,
                _editorViewModel.CanvasWidth,
                _editorViewModel.CanvasHeight,
                FilesContext.PageNumber,
                FilesContext.SelectedFile?.NumPages ?? 0,
                Type == PageType.Page,
                FilesContext.SelectedFile?.FullFileName));
        // Existing objects are deleted before the factory set is added, so the editor does not end
        // up holding both sets.
        _editorViewModel.DeleteCanvasObjects(true);
        _editorViewModel.AddCanvasObjects(canvasObjects);
    }
}
