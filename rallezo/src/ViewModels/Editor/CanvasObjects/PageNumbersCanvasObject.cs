/*
 * Keeps the live state of a page-number label and rebuilds its text whenever the page or a setting
 * changes. Callers push the current file, page, page count and foldouts through SetPageContext.
 * UpdateText then takes a model snapshot from ToModel and derives the label text, the mirroring
 * and the visibility from it. Numbering sections sit in one observable collection: a section with
 * no file name belongs to the shared default sequence, and a section with a file name overrides it
 * for that file. Adding, removing or editing a section re-subscribes to every section, raises the
 * display properties and re-renders the text. Page insertions, page removals and file renames
 * shift section bounds and file names so the sections keep covering the same pages.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Media;
using DynamicData;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.Utilities;
using rallezo.Utilities.Extensions;
using ReactiveUI;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class PageNumbersCanvasObject : TextCanvasObject
{
    /// <summary>
    /// Property names that change with the page context or the section layout rather than with an
    /// edited setting. They are Text, the current file and page values, and every property raised
    /// by RaiseSectionsDisplayChanged.
    /// </summary>
    public static readonly IReadOnlySet<string> PageContextProperties = new HashSet<string>
    {
        nameof(Text),
        nameof(CurrentFullFileName),
        nameof(CurrentFileDisplayName),
        nameof(CurrentPageNumber),
        nameof(CurrentNumPages),
        nameof(IsMirroredOnCurrentPage),
        nameof(EffectiveTextAlignment),
        nameof(HasFileSpecificSections),
        nameof(CanCustomiseForFile),
        nameof(AppliesToMultipleFiles),
        nameof(DefaultSequenceSections),
        nameof(CurrentFileSections),
        nameof(ShowsCurrentFileSequence),
        nameof(ShowsDefaultSequenceHint)
    };

    /// <summary>
    /// The constructor's Changed subscription calls UpdateText only for these names. A new setting
    /// that affects the label text must be added here, or the shown text stays stale until the page
    /// context changes.
    /// </summary>
    private static readonly HashSet<string> TextAffectingProperties =
    [
        nameof(Prefix),
        nameof(Suffix),
        nameof(SkipLastPage),
        nameof(MirrorOnEvenPages),
        nameof(UseFoldoutSubNumbering),
        nameof(FoldoutSubNumberStyle),
        nameof(FoldoutSubNumberSeparator),
        nameof(PagesToAddTo),
        nameof(SpecifiedPageRange),
        nameof(FileScope),
        nameof(SpecifiedFullFileName),
        nameof(TextAlignment)
    ];

    /// <summary>
    /// Holds the subscriptions to the current sections. Assigning a new Disposable disposes the
    /// previous set, so each collection change replaces the subscriptions instead of stacking them.
    /// </summary>
    private readonly SerialDisposable _sectionSubscriptions = new();
    /// <summary>
    /// Passed unchanged to the page-text builder. It starts empty so UpdateText can run before any
    /// foldouts are supplied.
    /// </summary>
    private IReadOnlyDictionary<int, FoldOutPageType> _foldouts =
        new Dictionary<int, FoldOutPageType>();
    private string _prefix = string.Empty;
    private string _suffix = string.Empty;
    private bool _skipLastPage;
    private bool _mirrorOnEvenPages;
    private bool _useFoldoutSubNumbering = true;
    private PageNumberStyle _foldoutSubNumberStyle = PageNumberStyle.Decimal;
    private string _foldoutSubNumberSeparator = string.Empty;
    /// <summary>
    /// Set only by SetPageContext. When it is false, UpdateText hides the label whatever the scope
    /// or page range.
    /// </summary>
    private bool _isFileTicked = true;

    public PageNumbersCanvasObject(
        ISettingsService settingsService,
        IEditorService editorService,
        Lang.TranslationSource translationSource
    ) : base(settingsService, editorService, translationSource)
    {
        // Edits inside individual sections are observed only through the subscriptions that
        // OnSectionsCollectionChanged builds when this event fires.
        Sections.CollectionChanged += OnSectionsCollectionChanged;

        // Page-context changes do not pass through here. SetPageContext and SetFoldouts call
        // UpdateText directly.
        this.Changed
            .Where(args => args.PropertyName != null && TextAffectingProperties.Contains(args.PropertyName))
            .Subscribe(_ => UpdateText());

        // FileScope feeds AppliesToMultipleFiles, CanCustomiseForFile and
        // ShowsCurrentFileSequence, so the whole display group is re-raised. WhenAnyValue also
        // emits once on subscription.
        this.WhenAnyValue(co => co.FileScope)
            .Subscribe(_ => RaiseSectionsDisplayChanged());

        // A null file name creates a default-sequence section. The file command reads
        // CurrentFullFileName when it runs, not when it is created.
        AddDefaultSectionCommand = ReactiveCommand.Create(() => AddSection(null));
        AddFileSectionCommand = ReactiveCommand.Create(() => AddSection(CurrentFullFileName));
        RemoveSectionCommand = ReactiveCommand.Create<PageNumberSectionViewModel>(RemoveSection);
        CustomiseForThisFileCommand = ReactiveCommand.Create(CustomiseForThisFile);
        UseDefaultSequenceCommand = ReactiveCommand.Create(UseDefaultSequence);
    }

    public string Prefix
    {
        get => _prefix;
        // Null is stored as empty, so the model never carries a null prefix.
        set => this.RaiseAndSetIfChanged(ref _prefix, value ?? string.Empty);
    }

    public string Suffix
    {
        get => _suffix;
        set => this.RaiseAndSetIfChanged(ref _suffix, value ?? string.Empty);
    }

    public bool SkipLastPage
    {
        get => _skipLastPage;
        set => this.RaiseAndSetIfChanged(ref _skipLastPage, value);
    }

    public bool MirrorOnEvenPages
    {
        get => _mirrorOnEvenPages;
        set => this.RaiseAndSetIfChanged(ref _mirrorOnEvenPages, value);
    }

    public bool UseFoldoutSubNumbering
    {
        get => _useFoldoutSubNumbering;
        set => this.RaiseAndSetIfChanged(ref _useFoldoutSubNumbering, value);
    }

    public PageNumberStyle FoldoutSubNumberStyle
    {
        get => _foldoutSubNumberStyle;
        set => this.RaiseAndSetIfChanged(ref _foldoutSubNumberStyle, value);
    }

    public string FoldoutSubNumberSeparator
    {
        get => _foldoutSubNumberSeparator;
        set => this.RaiseAndSetIfChanged(ref _foldoutSubNumberSeparator, value ?? string.Empty);
    }

    public ObservableCollection<PageNumberSectionViewModel> Sections { get; } = new();

    private string _currentFullFileName = string.Empty;
    public string CurrentFullFileName
    {
        get => _currentFullFileName;
        private set
        {
            // CurrentFileDisplayName is derived from this value, so it is raised by hand. It is
            // raised even when the name is unchanged.
            this.RaiseAndSetIfChanged(ref _currentFullFileName, value);
            this.RaisePropertyChanged(nameof(CurrentFileDisplayName));
        }
    }

    public string CurrentFileDisplayName => Path.GetFileName(CurrentFullFileName);

    private int _currentPageNumber = 1;
    public int CurrentPageNumber
    {
        get => _currentPageNumber;
        private set => this.RaiseAndSetIfChanged(ref _currentPageNumber, value);
    }

    private int _currentNumPages = 1;
    public int CurrentNumPages
    {
        get => _currentNumPages;
        private set => this.RaiseAndSetIfChanged(ref _currentNumPages, value);
    }

    private bool _isMirroredOnCurrentPage;
    public bool IsMirroredOnCurrentPage
    {
        get => _isMirroredOnCurrentPage;
        private set
        {
            // Without this early return, X and EffectiveTextAlignment would be re-raised even
            // though mirroring did not change.
            if (_isMirroredOnCurrentPage == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _isMirroredOnCurrentPage, value);
            // X depends on the mirrored anchor, so bindings must re-read it when mirroring flips.
            this.RaisePropertyChanged(nameof(X));
            this.RaisePropertyChanged(nameof(EffectiveTextAlignment));
        }
    }

    /// <summary>
    /// For example, Left on a mirrored page becomes Right. Center and any other alignment pass
    /// through unchanged.
    /// </summary>
    public TextAlignment EffectiveTextAlignment =>
        IsMirroredOnCurrentPage ? MirrorHorizontally(TextAlignment) : TextAlignment;

    /// <summary>
    /// On mirrored pages the position is measured from the mirrored anchor, while RelativeX keeps
    /// the same stored offset.
    /// </summary>
    private PageLocation EffectivePositionAnchor =>
        IsMirroredOnCurrentPage ? PositionAnchor.MirrorHorizontally() : PositionAnchor;

    public override double X
    {
        // The getter and setter use the same effective anchor. A drag on a mirrored page therefore
        // stores an offset that places the label correctly on both odd and even pages.
        get => Services.Editor.CanvasPositionHelper.GetXFromRelativeX(
            EffectivePositionAnchor,
            CanvasWidth,
            RelativeX,
            Width);
        set => RelativeX = Services.Editor.CanvasPositionHelper.GetRelativeX(
            EffectivePositionAnchor,
            CanvasWidth,
            value,
            Width);
    }

    /// <summary>
    /// All context fields are assigned before RaiseSectionsDisplayChanged and UpdateText, so both
    /// read the new file and page. The foldout dictionary is kept by reference.
    /// </summary>
    public void SetPageContext(
        string fullFileName,
        int pageNumber,
        int numPages,
        IReadOnlyDictionary<int, FoldOutPageType> foldouts,
        bool isFileTicked = true)
    {
        _isFileTicked = isFileTicked;
        CurrentFullFileName = fullFileName;
        CurrentPageNumber = pageNumber;
        CurrentNumPages = numPages;
        _foldouts = foldouts;
        RaiseSectionsDisplayChanged();
        UpdateText();
    }

    /// <summary>
    /// Sections of the moved file get the new name. The current file name is updated so
    /// IsCurrentFileSection keeps matching those sections.
    /// </summary>
    public void FileMoved(string from, string to)
    {
        foreach (var section in Sections.Where(s => s.FullFileName == from))
        {
            section.FullFileName = to;
        }

        if (CurrentFullFileName == from)
        {
            CurrentFullFileName = to;
        }

        RaiseSectionsDisplayChanged();
        UpdateText();
    }

    /// <summary>
    /// Re-renders with new foldouts and leaves the file and page as they are.
    /// </summary>
    public void SetFoldouts(IReadOnlyDictionary<int, FoldOutPageType> foldouts)
    {
        _foldouts = foldouts;
        UpdateText();
    }

    /// <summary>
    /// Returns early without a font because ToModel throws when Font is null. A null result from
    /// GetPageText means the current page gets no label, so it also hides the object.
    /// </summary>
    public void UpdateText()
    {
        if (Font == null)
        {
            return;
        }

        var model = (PageNumbersCanvasObjectModel)ToModel();
        var labelText = Services.TextAndNumbering.PageNumbering.GetPageText(
            model,
            CurrentFullFileName,
            CurrentPageNumber,
            CurrentNumPages,
            _foldouts);
        Text = labelText ?? string.Empty;
        // The model snapshot decides mirroring for the current page number.
        IsMirroredOnCurrentPage = model.IsMirroredOnPage(CurrentPageNumber);
        // Raised again because TextAlignment may have changed while mirroring stayed the same, and
        // then the IsMirroredOnCurrentPage setter returns early without raising.
        this.RaisePropertyChanged(nameof(EffectiveTextAlignment));

        // With FileScope set to CurrentFile, the label shows only when SpecifiedFullFileName
        // equals the current file. An unticked file hides it in every scope.
        var fileApplies = _isFileTicked
            && (FileScope == FileScope.MultipleFiles || SpecifiedFullFileName == CurrentFullFileName);
        var pageApplies = PagesToAddToExtensions.IsVisibleOnPage(
            PagesToAddTo,
            SpecifiedPageRange,
            CurrentPageNumber,
            CurrentNumPages);
        IsVisible = fileApplies && pageApplies && labelText != null;
    }

    /// <summary>
    /// Sections with an empty file name never count, so an empty current file name always gives
    /// false.
    /// </summary>
    public bool HasFileSpecificSections =>
        Sections.Any(IsCurrentFileSection);

    public bool AppliesToMultipleFiles => FileScope == FileScope.MultipleFiles;

    /// <summary>
    /// Offered only when a shared sequence exists, this file has no sections of its own yet, and a
    /// file is known.
    /// </summary>
    public bool CanCustomiseForFile =>
        FileScope == FileScope.MultipleFiles &&
        !HasFileSpecificSections &&
        !string.IsNullOrEmpty(CurrentFullFileName);

    private bool IsCurrentFileSection(PageNumberSectionViewModel section) =>
        !string.IsNullOrEmpty(section.FullFileName) &&
        section.FullFileName == CurrentFullFileName;

    /// <summary>
    /// ToList gives bindings a fresh snapshot, ordered by StartPage, on each notification.
    /// </summary>
    public IEnumerable<PageNumberSectionViewModel> DefaultSequenceSections => Sections
        .Where(s => string.IsNullOrEmpty(s.FullFileName))
        .OrderBy(s => s.StartPage)
        .ToList();

    public IEnumerable<PageNumberSectionViewModel> CurrentFileSections => Sections
        .Where(IsCurrentFileSection)
        .OrderBy(s => s.StartPage)
        .ToList();

    public bool ShowsCurrentFileSequence =>
        AppliesToMultipleFiles && !string.IsNullOrEmpty(CurrentFullFileName);

    public bool ShowsDefaultSequenceHint =>
        ShowsCurrentFileSequence && !HasFileSpecificSections;

    public ReactiveCommand<Unit, Unit> AddDefaultSectionCommand { get; }

    public ReactiveCommand<Unit, Unit> AddFileSectionCommand { get; }

    /// <summary>
    /// The context treats null and empty file names as equal. The new section starts at the current
    /// page, or at page 1 if the current page is lower. If a section in the context already starts
    /// there, it goes one past the highest start instead. For example, with starts 1 and 5 and
    /// current page 1, the new start is 6; with current page 3, it is 3.
    /// </summary>
    private void AddSection(string? fullFileName)
    {
        var contextSections = Sections
            .Where(s => (s.FullFileName ?? "") == (fullFileName ?? ""))
            .ToList();
        var startPage = Math.Max(CurrentPageNumber, 1);
        if (contextSections.Any(s => s.StartPage == startPage))
        {
            startPage = contextSections.Max(s => s.StartPage) + 1;
        }

        // Raised before the mutation so PropertyChanging listeners see the old sections. The Add
        // then runs OnSectionsCollectionChanged.
        RaiseSectionsChanging();
        Sections.Add(new PageNumberSectionViewModel(new PageNumberSectionModel
        {
            FullFileName = string.IsNullOrEmpty(fullFileName) ? null : fullFileName,
            StartPage = startPage
        }));
    }

    public ReactiveCommand<PageNumberSectionViewModel, Unit> RemoveSectionCommand { get; }

    private void RemoveSection(PageNumberSectionViewModel section)
    {
        // Always keep at least one section in each context
        var contextCount = Sections.Count(s => s.FullFileName == section.FullFileName);
        // Refusing the removal also skips the changing notification, so nothing is reported.
        if (contextCount <= 1)
        {
            return;
        }

        RaiseSectionsChanging();
        Sections.Remove(section);
    }

    public ReactiveCommand<Unit, Unit> CustomiseForThisFileCommand { get; }

    /// <summary>Create this file's own copy of the default-sequence sections.</summary>
    private void CustomiseForThisFile()
    {
        // Checked again here because the command has no canExecute of its own.
        if (!CanCustomiseForFile)
        {
            return;
        }

        // Each copy is rebuilt from a model with the current file name, so later edits to a copy
        // leave the default section untouched.
        var copies = DefaultSequenceSections
            .Select(s =>
            {
                var model = s.ToModel();
                model.FullFileName = CurrentFullFileName;
                return new PageNumberSectionViewModel(model);
            })
            .ToList();
        RaiseSectionsChanging();
        Sections.AddRange(copies);
    }

    public ReactiveCommand<Unit, Unit> UseDefaultSequenceCommand { get; }

    /// <summary>Remove this file's own numbering so the default sequence applies.</summary>
    private void UseDefaultSequence()
    {
        // Materialised first so removal does not run while the collection is being enumerated.
        var fileSections = Sections.Where(IsCurrentFileSection).ToList();
        if (fileSections.Count == 0)
        {
            return;
        }

        RaiseSectionsChanging();
        Sections.RemoveMany(fileSections);
    }

    /// <summary>
    /// Replaces every section and raises no changing notification. If the input has no
    /// default-sequence section, for example only file-specific ones, the defaults are appended so
    /// a shared sequence always exists.
    /// </summary>
    public void SetSections(IEnumerable<PageNumberSectionModel> sections)
    {
        Sections.Clear();
        Sections.AddRange(sections.Select(s => new PageNumberSectionViewModel(s)));
        if (!Sections.Any(s => string.IsNullOrEmpty(s.FullFileName)))
        {
            Sections.AddRange(PageNumbersCanvasObjectModel.DefaultSections()
                .Select(s => new PageNumberSectionViewModel(s)));
        }
    }

    /// <summary>Drop per-file numbering for the given files.</summary>
    public void RemoveSectionsForFiles(IEnumerable<string> fullFileNames)
    {
        // Default-sequence sections have a null file name and are never removed here.
        var names = fullFileNames.ToHashSet();
        Sections.RemoveMany(Sections
            .Where(s => s.FullFileName is not null && names.Contains(s.FullFileName))
            .ToList());
    }

    /// <summary>
    /// Page numbers are compared with StartPage and EndPage directly. A start moves down by the
    /// number of removed pages before it, and a start of 1 never moves. An end moves down by the
    /// removed pages at or before it, but never below the start. For example, start 5, end 10 and
    /// removed {2,3,7} give start 3 and end 7. Start 5, end 6 and removed {5,6} give end
    /// max(5,4)=5.
    /// </summary>
    public void OnPagesRemoved(
        string fullFileName,
        IReadOnlyCollection<int> removedPageNumbers)
    {
        foreach (var section in GetSectionsAffectedByPageChanges(fullFileName))
        {
            if (section.StartPage > 1)
            {
                section.StartPage -= removedPageNumbers.Count(r => r < section.StartPage);
            }

            if (section.EndPage is { } endPage)
            {
                section.EndPage = Math.Max(
                    section.StartPage,
                    endPage - removedPageNumbers.Count(r => r <= endPage));
            }
        }
    }

    /// <summary>
    /// insertionIndex is compared with page minus one, so page p has index p-1. For example,
    /// inserting 2 pages at index 4 turns a 5–8 section into 7–10, while a 1–4 section stays as it
    /// is. Page 1 starts never move.
    /// </summary>
    public void OnPagesInserted(
        string fullFileName,
        int insertionIndex,
        int numPagesInserted)
    {
        foreach (var section in GetSectionsAffectedByPageChanges(fullFileName))
        {
            var startPage = section.StartPage;
            if (section.EndPage is { } endPage && endPage - 1 >= insertionIndex)
            {
                section.EndPage = endPage + numPagesInserted;
            }

            if (startPage > 1 && startPage - 1 >= insertionIndex)
            {
                section.StartPage = startPage + numPagesInserted;
            }
        }
    }

    private IEnumerable<PageNumberSectionViewModel> GetSectionsAffectedByPageChanges(string fullFileName)
    {
        // Default-sequence sections follow page edits only when the object is scoped to this one
        // file. Otherwise they apply to every file and are left alone.
        var defaultSequenceBelongsToFile =
            FileScope == FileScope.SingleFile && SpecifiedFullFileName == fullFileName;
        return Sections
            .Where(s => s.FullFileName == fullFileName ||
                        (string.IsNullOrEmpty(s.FullFileName) && defaultSequenceBelongsToFile))
            .ToList();
    }

    private void OnSectionsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // All subscriptions are rebuilt from the full collection on every change rather than from
        // the added and removed items. Changing streams forward to RaiseSectionsChanging, and
        // Changed streams re-render.
        _sectionSubscriptions.Disposable = new CompositeDisposable(
            Sections.Select(s => s.Changing
                .Subscribe(_ => RaiseSectionsChanging()))
            .Concat(Sections.Select(s => s.Changed
                .Subscribe(_ => OnSectionsChanged()))));
        // Covers the collection change itself, such as an added or removed section, which no
        // section stream reports.
        OnSectionsChanged();
    }

    private void OnSectionsChanged()
    {
        RaiseSectionsDisplayChanged();
        UpdateText();
    }

    private void RaiseSectionsChanging()
    {
        this.RaisePropertyChanging(nameof(Sections));
    }

    /// <summary>
    /// These properties are computed on every read, so raising them is the only way bindings
    /// refresh.
    /// </summary>
    private void RaiseSectionsDisplayChanged()
    {
        this.RaisePropertyChanged(nameof(HasFileSpecificSections));
        this.RaisePropertyChanged(nameof(CanCustomiseForFile));
        this.RaisePropertyChanged(nameof(AppliesToMultipleFiles));
        this.RaisePropertyChanged(nameof(DefaultSequenceSections));
        this.RaisePropertyChanged(nameof(CurrentFileSections));
        this.RaisePropertyChanged(nameof(ShowsCurrentFileSequence));
        this.RaisePropertyChanged(nameof(ShowsDefaultSequenceHint));
    }

    private static TextAlignment MirrorHorizontally(TextAlignment textAlignment) => textAlignment switch
    {
        TextAlignment.Left => TextAlignment.Right,
        TextAlignment.Right => TextAlignment.Left,
        _ => textAlignment
    };

    public override async Task InitialiseAsync(
        IEnumerable<FontFamilyModel> fonts,
        double canvasWidth,
        double canvasHeight,
        int pageIndex,
        string fullFileName,
        bool isInPageTemplate = false)
    {
        // A missing default text object is treated as fatal.
        var defaultCanvasObjectModel =
            await _editorService.GetTextCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.TextCanvasObjectId);

        if (defaultCanvasObjectModel == null)
        {
            throw new InvalidOperationException("Error");
        }

        Id = Guid.NewGuid();
        Text = "";
        // A colour that does not parse leaves FontColor at its current value.
        if (Color.TryParse(defaultCanvasObjectModel.HexColor, out var color))
        {
            FontColor = color;
        }
        FontSize = defaultCanvasObjectModel.FontSize;
        Fonts.AddRange(fonts);
        // Falls back to the first font when the default name is absent. First throws if no fonts
        // were passed.
        Font = Fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault() ?? Fonts.First();

        IsBold = defaultCanvasObjectModel.IsBold;
        IsItalic = defaultCanvasObjectModel.IsItalic;

        // Font is already set, so the change notifications from these settings can run UpdateText
        // with a usable font.
        TextAlignment = TextAlignment.Right;
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
        Width = defaultCanvasObjectModel.WidthPdfUnits;
        HeightMillimeters = 10;

        PositionAnchor = PageLocation.BottomRight;
        RelativeXMillimeters = 5;
        RelativeYMillimeters = 5;

        MirrorOnEvenPages = true;

        // A template label goes on template pages of the given file only. Any other label goes on
        // all pages of all files.
        PagesToAddTo = isInPageTemplate ? PagesToAddTo.CurrentPage : PagesToAddTo.AllPages;
        FileScope = isInPageTemplate ? FileScope.SingleFile : FileScope.MultipleFiles;
        // pageIndex is zero-based, so index 0 gives the range "1".
        SpecifiedPageRange = (pageIndex + 1).ToString();
        SpecifiedFullFileName = fullFileName;
        IsInPageTemplate = isInPageTemplate;

        // Runs last so the defaults replace any sections left from earlier.
        SetSections(PageNumbersCanvasObjectModel.DefaultSections());
    }

    public override CanvasObjectModel ToModel()
    {
        // UpdateText checks Font before calling this, so rendering never reaches the throw.
        if (Font == null)
        {
            throw new ArgumentNullException(nameof(Font));
        }

        // TextAlignment and PositionAnchor are stored unmirrored. MirrorOnEvenPages travels with
        // the model, so mirroring is resolved per page from the snapshot.
        var model = new PageNumbersCanvasObjectModel
        {
            Id = Id,
            WidthPdfUnits = Width,
            HeightPdfUnits = Height,
            RelativeXPdfUnits = RelativeX,
            RelativeYPdfUnits = RelativeY,
            PositionAnchor = PositionAnchor,
            PagesToAddTo = PagesToAddTo,
            SpecifiedPageRange = SpecifiedPageRange,
            FileScope = FileScope,
            SpecifiedFullFileName = SpecifiedFullFileName,
            HexColor = FontColor.ToHexString(),
            FontSize = FontSize,
            TextAlignment = TextAlignment.FromAvalonia(),
            IsBold = IsBold,
            IsItalic = IsItalic,
            Font = Font.Name,
            IsSelectable = IsSelectable,
            Prefix = Prefix,
            Suffix = Suffix,
            SkipLastPage = SkipLastPage,
            MirrorOnEvenPages = MirrorOnEvenPages,
            UseFoldoutSubNumbering = UseFoldoutSubNumbering,
            FoldoutSubNumberStyle = FoldoutSubNumberStyle,
            FoldoutSubNumberSeparator = FoldoutSubNumberSeparator,
            Sections = Sections.Select(s => s.ToModel()).ToList()
        };

        return model;
    }
}
