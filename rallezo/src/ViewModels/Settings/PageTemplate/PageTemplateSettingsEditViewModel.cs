/*
 * Backs the editor for one page template. Create starts a new template, and Edit copies an
 * existing one into this object's properties. Both then fill the template type list, initialise
 * the shared editor and load sample files into the files context, so objects are drawn on a real
 * page. OKCommand packs the properties and the editor's canvas objects back into a template model.
 * The page, delete, clear and reset commands act on the files context and the editor, and the
 * constructor builds observables over the selected file, page number, file count and IsMandatory
 * that decide when those commands are enabled.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using rallezo.Context;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Editor.Models;
using rallezo.Services.Canvas;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Navigation;
using Path = System.IO.Path;
using ReactiveUI;
using rallezo.Services.FileNaming;

namespace rallezo.ViewModels.Settings.PageTemplate;

public class PageTemplateSettingsEditViewModel : NavigationViewModelBase, IContainsFiles, IReorderableItems,
    IActivatableViewModel

{
    public ViewModelActivator Activator { get; }
    /// <summary>
    /// Backing field for EditorViewModel, set from the injected editor; the editor owns the canvas
    /// objects that do_OK reads back out.
    /// </summary>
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

    public PageTemplateSettingsEditViewModel(IFilesContext filesContext,
        EditorViewModel editorViewModel,
        IServiceProvider serviceProvider,
        IFileService fileService,
        IPdfDrawingService pdfService,
        IEditorService editorService, ISettingsService settingsService,
        IPdfDocumentService pdfDocumentService,
        IPdfInitialisationService initialisationService,
        TranslationSource translationSource)
    {
        Activator = new ViewModelActivator();
        
        _filesContext = filesContext;
        _editorViewModel = editorViewModel;
        // The template editor shows every loaded file, not just ticked ones, so the sample parts
        // appear whether or not they are ticked.
        _editorViewModel.ShowsTickedFilesOnly = false;
        
        OKCommand = ReactiveCommand.Create(do_OK);

        CancelCommand = ReactiveCommand.Create(do_Cancel);
        _serviceProvider = serviceProvider;
        _fileService = fileService;
        _pdfService = pdfService;
        _editorService = editorService;
        _settingsService = settingsService;
        _pdfDocumentService = pdfDocumentService;
        _initialisationService = initialisationService;
        _translationSource = translationSource;

        HasFilesObservable = this
            .WhenAnyValue(vm => vm.FilesContext.Files.Count)
            .Select(count => count > 0);
        FilesEmptyObservable = this.WhenAnyValue(vm => vm.FilesContext.Files.Count)
            .Select(count => count == 0);

        HasSelectedFileObservable = this
            .WhenAnyValue(x => x.FilesContext.SelectedFile)
            .Select(f => f is not null);

        HasNoSelectedFileObservable = this
            .WhenAnyValue(x => x.FilesContext.SelectedFile)
            .Select(f => f is null);

        // PageNumber is compared against NumPages and 1, so it counts pages from 1. With a 3-page
        // file on page 3, 3 > 3 is false and Next is disabled.
        CanMoveNextObservable = this.WhenAnyValue(
                selected => selected.FilesContext.SelectedFile,
                page => page.FilesContext.PageNumber)
            .Select(x => x.Property1 is not null && x.Property1.NumPages > x.Property2);

        CanMovePreviousObservable = this.WhenAnyValue(
                selected => selected.FilesContext.SelectedFile,
                page => page.FilesContext.PageNumber)
            .Select(x => x.Property1 is not null && x.Property2 > 1);

        // Reset is offered only for mandatory templates, because it looks up a factory layout by
        // this template's Id.
        CanResetToFactoryDefault = this.WhenAnyValue(x => x.IsMandatory);

        // Reset also needs the editor's commands to be enabled. DistinctUntilChanged below keeps
        // repeated equal values from re-raising the command's CanExecute.
        var canResetToFactoryDefault =
            CanResetToFactoryDefault.CombineLatest(EditorViewModel.CommandsEnabled,
                (canReset, commandsEnabled) => canReset && commandsEnabled);
        
        DeleteFileCommand = ReactiveCommand.Create<FileModel>(DeleteFile);
        
        // Enabled from the CanDeleteSelectedFile property, which starts true and has no other
        // setter in this class.
        DeleteSelectedFileCommand =
            ReactiveCommand.Create(DeleteSelectedFile, this.WhenAnyValue(vm => vm.CanDeleteSelectedFile));
        
        ClearFilesCommand = ReactiveCommand.Create(ClearFiles, HasFilesObservable);
        
        SelectAllCommand = ReactiveCommand.Create<bool>(SelectAll);

        ResetToFactoryDefaultCommand = ReactiveCommand.Create(ResetToFactoryDefault, canResetToFactoryDefault.DistinctUntilChanged());
        
        NextPageCommand = ReactiveCommand.Create(NextPage, CanMoveNextObservable);
        
        PreviousPageCommand = ReactiveCommand.Create(PreviousPage, CanMovePreviousObservable);
    }


    /// <summary>
    /// Prepares a new, non-mandatory, editable template with a fresh Id and no template type, then
    /// loads a sample page to edit on.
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
        Type = PageType.NewPage;
        
        await InitialiseTemplateTypes();

        // The "None" entry added by InitialiseTemplateTypes carries Guid.Empty, so a new template
        // starts with no type selected.
        TemplateType = TemplateTypes.First(tt => tt.Id == Guid.Empty);
        
        await _editorViewModel.InitialiseAsync();

        // Type was set to NewPage above, so a new template always gets the blank sample page
        // here.
        if (Type == PageType.ExistingPage)
        {
            await LoadDemoFiles();
        }
        else
        {
            await LoadBlankDemoFile();
        }
    }


    /// <summary>
    /// Copies an existing template into this object, loads the sample files that match its page
    /// type, and then rebuilds its canvas objects on the editor.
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

        // A template saved with no type maps to the Guid.Empty "None" entry. do_OK maps that entry
        // back to null, so the choice survives a round trip.
        var templateTypeId = template.TemplateType == null ? Guid.Empty : template.TemplateType.Id;

        TemplateType = TemplateTypes.First(tt => tt.Id == templateTypeId);
        
        await _editorViewModel.InitialiseAsync();

        // Whether objects can be deleted from the canvas follows the template's own
        // CanAddRemoveObjects flag.
        _editorViewModel.CanvasContext.CanDeleteCanvasObjects = template.CanAddRemoveObjects;
        
        if (Type == PageType.ExistingPage)
        {
            await LoadDemoFiles();
        }
        else
        {
            await LoadBlankDemoFile();
        }
        // This runs after the editor is initialised and the files are loaded, so FromModel gets
        // the current canvas size, page number, page count and file name. With no selected file
        // the page count is 0 and the file name null. Select is deferred, so these values are read
        // when AddCanvasObjects enumerates the sequence.
        var canvasObjects = template.CanvasObjects
            .Select(co => CanvasObject
                .FromModel(
                    co,
                    _serviceProvider,
                    _editorViewModel.CanvasWidth,
                    _editorViewModel.CanvasHeight,
                    FilesContext.PageNumber,
                    FilesContext.SelectedFile?.NumPages ?? 0,
                    Type == PageType.NewPage,
                    FilesContext.SelectedFile?.FullFileName));
        _editorViewModel.AddCanvasObjects(canvasObjects);
    }
    
    /// <summary>
    /// Adds a "None" entry with Guid.Empty ahead of the stored template types. Create and Edit look
    /// this entry up with First, which throws if nothing matches.
    /// </summary>
    private async Task InitialiseTemplateTypes()
    {
        var types = await _editorService.GetCanvasTemplateTypesAsync();
        TemplateTypes.Add(new CanvasTemplateTypeModel(){ Id = Guid.Empty, Name = _translationSource["None"]});
        TemplateTypes.AddRange(types);
    }
    
    /// <summary>
    /// Loads every sample file in the demo folder in name order, marks each as a demo file, and
    /// selects the first one.
    /// </summary>
    private async Task LoadDemoFiles()
    {
        List<string> filenames = FolderFiles.InNameOrder(Path.Combine(Paths.ContentFolder, "Assets", "DemoFiles"));
        bool firstFile = true;
        
        foreach (var filename in filenames)
        {
            FileModel file;
            // ToLower makes the extension test case-insensitive, so ".PDF" files also become
            // PDFFileModel instances.
            if (Path.GetExtension(filename).ToLower().Equals(".pdf"))
            {
                file = new PDFFileModel(filename);
                // Page initialisation runs on a thread-pool task so the UI thread is not blocked.
                // The file is added to the context only after it finishes.
                await Task.Run(() =>
                {
                    _initialisationService.InitialisePages(file); 
                });
                FilesContext.Files.Add(file);
            }
            else
            {
                file = new FileModel(filename);
                await Task.Run(() =>
                {
                    _initialisationService.InitialisePages(file);
                });
                FilesContext.Files.Add(file);
            }
            file.IsDemoFile = true;
            // Properties are filled after the file is already in the collection, so bound views
            // see it before its properties are complete.
            await _fileService.PopulatePropertiesAndSetPrintDefaultsAsync(file);
            if (firstFile)
            {
                FilesContext.SelectedFile = file;
                firstFile = false;
            }
        }
    }

    /// <summary>
    /// Builds a one-page blank PDF at the given width and height and fills in sample work and part
    /// details, so text objects that show file data have something to display.
    /// </summary>
    private async Task LoadBlankDemoFile()
    {
        var file = _pdfDocumentService.CreateNewFileWithBlankPage(Paths.BlankPage, 705.6, 1000.8000000000001);

        var workmodel = new WorkModel()
        {
            Title = "The Nutcracker Suite",
            ComposerFirstName = "Duke",
            ComposerLastName = "Ellington",
            ArrangerFirstName = "Billy",
            ArrangerLastName = "Strayhorn",
            OrchestratorFirstName = "Maurice",
            OrchestratorLastName = "Peress",
            Edition = "G. Schirmer Inc.",
            HasOrchestrator = Orchestrator.Yes,
            HasArranger = Arranger.Yes,
            WorkNumber = "12",
            Season = "2025 Season",
            Series = "Subscription Series"
        };
        
        file.PartInstruments = "Flute II & Piccolo";
        file.PartAbbreviations = "Fl II & Picc";
        
        file.WorkDetails = workmodel;

        // The file is added and selected, which gives the editor a current page for a new
        // template.
        FilesContext.Files.Add(file);
        file.IsDemoFile = true;
        FilesContext.SelectedFile = file;
    }


    public Guid Id { get; set; }

    public int DisplayIndex { get; set; }

    /// <summary>
    /// Backing field for DisplayName, which raises change notifications so bound views refresh.
    /// </summary>
    private string _displayName = string.Empty;

    public string DisplayName
    {
        get => _displayName;
        set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    /// <summary>
    /// Backing field for IsMandatory, which raises change notifications because the reset command's
    /// enabled state is built from it.
    /// </summary>
    private bool _isMandatory;

    public bool IsMandatory
    {
        get => _isMandatory;
        set => this.RaiseAndSetIfChanged(ref _isMandatory, value);
    }

    /// <summary>
    /// Plain auto-properties such as IsInUse raise no change notification. They only carry values
    /// from Create or Edit through to do_OK.
    /// </summary>
    public bool IsInUse { get; set; }

    public bool CanAddRemoveObjects { get; set; }

    public bool IsEditable { get; set; }

    /// <summary>
    /// Backing field for Type, which decides in Create and Edit whether the sample part files or
    /// the blank sample page are loaded.
    /// </summary>
    private PageType _type;
    public PageType Type
    {
        get
        {
            return _type;
        }
        set { this.RaiseAndSetIfChanged(ref _type, value); }
    }

    /// <summary>
    /// Holds the "None" entry plus the stored template types. Its setter raises no notification, so
    /// replacing the collection does not refresh bound views.
    /// </summary>
    private ObservableCollection<CanvasTemplateTypeModel> _templateTypes = new ObservableCollection<CanvasTemplateTypeModel>();
    public ObservableCollection<CanvasTemplateTypeModel> TemplateTypes
    {
        get
        {
            return _templateTypes;
        }
        set { _templateTypes = value; }
    }

    /// <summary>
    /// Backing field for TemplateType, which raises change notifications; do_OK reads its Id, so it
    /// must be set before OK runs.
    /// </summary>
    private CanvasTemplateTypeModel _templateType;
    public CanvasTemplateTypeModel TemplateType
    {
        get
        {
            return _templateType;
        }
        set { this.RaiseAndSetIfChanged(ref _templateType, value); }
    }
    
    protected IFilesContext _filesContext;

    public IFilesContext FilesContext
    {
        get => _filesContext;
    }

    /// <summary>
    /// When it holds any files, DeleteSelectedFile removes these files instead of the current file.
    /// </summary>
    public ObservableCollection<FileModel> SelectedFiles { get; } = new ObservableCollection<FileModel>();
    /// <summary>
    /// Backing field for AllChecked, which ClearFiles resets to false.
    /// </summary>
    private bool _allSelected;

    public bool AllChecked
    {
        get => _allSelected;
        set => this.RaiseAndSetIfChanged(ref _allSelected, value);
    }

    private bool _canDeleteSelectedFile = true;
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

    private void DeleteFile(FileModel fileToDelete)
    {
        FilesContext.Files.Remove(fileToDelete);
    }

    public ICommand DeleteSelectedFileCommand { get; }

    private void DeleteSelectedFile()
    {
        // Takes a copy with ToList before anything is removed. Files ticked in SelectedFiles win;
        // otherwise the current file is removed; otherwise nothing is.
        var filesToRemove = SelectedFiles.Count > 0
            ? SelectedFiles.ToList()
            : FilesContext.SelectedFile is null
                ? new List<FileModel>()
                : new List<FileModel>([FilesContext.SelectedFile]);

        if (filesToRemove.Count == 0)
        {
            return;
        }
        
        foreach (var file in filesToRemove)
        {
            FilesContext.Files.Remove(file);
        }

        // The selection is cleared even if the removed files did not include the current file.
        FilesContext.SelectedFile = null;
    }
    
    /// <summary>
    /// Turns the new index order into single moves and applies each one in order. Each Move shifts
    /// the positions after it, so the order of the pairs matters.
    /// </summary>
    public void ReorderItems(int[] newIndices)
    {
        foreach(var (oldIndex, newIndex) in PageMoves.SinglePageMoves(newIndices))
        {
            FilesContext.Files.Move(oldIndex, newIndex);
        }
    }
    
    public ICommand ClearFilesCommand { get; }

    protected virtual void ClearFiles()
    {
        FilesContext.Files.Clear();
        AllChecked = false;
    }

    public ICommand SelectAllCommand { get; set; }

    /// <summary>
    /// Sets IsSelected on every loaded file but leaves AllChecked unchanged.
    /// </summary>
    private void SelectAll(bool isChecked)
    {
        foreach (var file in FilesContext.Files)
        {
            file.IsSelected = isChecked;
        }
    }

    public ReactiveCommand<Unit, CanvasTemplateModel?> OKCommand { get; set; }

    /// <summary>
    /// Builds a new template model from the current properties and the editor's canvas objects. The
    /// "None" type, with Guid.Empty, is saved as null.
    /// </summary>
    private CanvasTemplateModel? do_OK()
    {
        return new CanvasTemplateModel()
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
            TemplateType = TemplateType.Id == Guid.Empty ? null : TemplateType
        };
    }
    
    public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }

    /// <summary>
    /// The command completes with Unit and, unlike OKCommand, yields no template.
    /// </summary>
    private void do_Cancel()
    {
    }
    
    public ICommand NextPageCommand { get; set; }

    /// <summary>
    /// Moves forward only while the page number is below the file's page count. It changes
    /// PageIndex, while the test reads PageNumber.
    /// </summary>
    private void NextPage()
    {
        if (FilesContext.SelectedFile == null)
        {
            return;
        }
        
        if (FilesContext.PageNumber < FilesContext.SelectedFile.NumPages)
        {
            FilesContext.PageIndex++;
        }
    }
    
    public ICommand PreviousPageCommand { get; set; }

    /// <summary>
    /// Moves back only while the page number is above 1, so the index never goes below the first
    /// page.
    /// </summary>
    private void PreviousPage()
    {
        if (FilesContext.SelectedFile == null)
        {
            return;
        }
        
        if (FilesContext.PageNumber > 1)
        {
            FilesContext.PageIndex--;
        }
    }
    
    public ICommand ResetToFactoryDefaultCommand { get; set; }

    /// <summary>
    /// Restores the display name and canvas objects from the factory template with this Id. Type,
    /// IsInUse and the other flags are left as they are.
    /// </summary>
    private void ResetToFactoryDefault()
    {
        CanvasTemplateModel template = _editorService.GetFactoryDefaultCanvasTemplate(this.Id);
        
        DisplayName = template.DisplayName;
        
        var canvasObjects = template.CanvasObjects
            .Select(co => CanvasObject
                .FromModel(
                    co,
                    _serviceProvider,
                    _editorViewModel.CanvasWidth,
                    _editorViewModel.CanvasHeight,
                    FilesContext.PageNumber,
                    FilesContext.SelectedFile?.NumPages ?? 0,
                    Type == PageType.NewPage,
                    FilesContext.SelectedFile?.FullFileName
                ));
        
        // All current objects are deleted before the factory ones are added, so the canvas ends
        // with only the factory layout. The deferred query above is enumerated only when
        // AddCanvasObjects reads it.
        _editorViewModel.DeleteCanvasObjects(true);
        
        _editorViewModel.AddCanvasObjects(canvasObjects);
    }

}
