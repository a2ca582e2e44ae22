/*
 * Models one file queued for printing and keeps its derived values in step with the desktop
 * interface through change notifications. The file name, folder and extension are stored
 * separately and recombined on demand. Page and fold-out selections are kept as range strings and
 * parsed into page lists on each read. The pages themselves live in PageModels, and subscriptions
 * set up in the constructor rebuild the fold-out string and announce a new page count whenever
 * that collection or a page's fold-out type changes. The print type, copy count and numbering
 * flags push knock-on changes into the fold-outs, the last desk number and the desk prefix, while
 * the copy constructor duplicates settings field by field without raising notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Collections;
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Helpers;
using ReactiveUI;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing.Models;
using System.IO;
using rallezo.Services.Printing;

namespace rallezo.Services.FileNaming.Models
{
    public class FileModel : ReactiveObject, IFile
    {
        /// <summary>
        /// Assigned by a field initializer, which runs before any constructor body, so every
        /// instance gets a fresh Id. This includes one made by the copy constructor, so a copy
        /// never inherits the source's Id.
        /// </summary>
        private Guid _id = Guid.NewGuid();

        protected string _fileName = "";
        protected string _filePath = "";
        protected string _fileExtension = "";

        protected bool _isSelected;
        protected int _numCopies;

        protected IPaper _printedPageSize;
        protected PrintType? _selectedPrintType;

        protected bool _addNumbering;
        protected bool _overrideNumbering;
        protected ObservableAsPropertyHelper<List<int>> _partNumbersToPrint;
        protected int _totalNumParts;

        protected ObservableAsPropertyHelper<bool> _overrideNumberingEnabled;

        protected PageLocation _numberLocation;
        protected PagesToAddTo _pagesToNumber;
        protected int _partNumberOverride;

        private bool _isDemoFile;

        private bool _isProtected;

        // use class level to circumvent issue with EF migrations and PageModel
        protected int _currentPageNumber = 1;

        protected string _pagesToPrintString = "";
        protected string _foldOutPagesString = "";

        private string? _deskNumberPrefix;
        protected string _partNumbersToPrintString = "";
        private int _firstDeskNumber = 1;
        private int _lastDeskNumber = 1;

        /// <summary>
        /// Shared setup that every other constructor reaches through this(). Field initializers,
        /// including the one that creates the page collection, have already run, so PageModels is
        /// already set when the pipelines below attach to it.
        /// </summary>
        public FileModel()
        {
            _partNumbersToPrint = this.WhenAnyValue(x => x.PartNumbersToPrintString)
                .Select(x => PageRangeHelper.GetPageNumbersFromPageRangeString(x).ToList())
                .ToProperty(this, x => x.PartNumbersToPrint);

            // Property to track when Override Numbering should be enabled.
            _overrideNumberingEnabled = this.WhenAnyValue(x => x.AddNumbering, x => x.OverrideNumbering)
                .Select(x => x.Property1 && x.Property2)
                .ToProperty(this, x => x.OverrideNumberingEnabled);

            // Emits true only for the four print types that allow fold-outs, and false for every
            // other value including null. WhenAnyValue emits the current value on subscription, so
            // a subscriber sees the state straight away. The SelectedPrintType setter clears
            // fold-outs for the other two types but rebuilds them for null.
            FoldOutPagesEnabledObservable = this.WhenAnyValue(x => x.SelectedPrintType)
                .Select(x => x is PrintType.DoubleSidedLongEdge or PrintType.DoubleSidedShortEdge or PrintType.Booklet or PrintType.TwoUp);

            // AutoRefresh re-emits the change set when any page's FoldOutPageType changes, not
            // just on add or remove, so toggling a fold-out on one page rebuilds
            // FoldoutPagesString. For example, marking the page at index 2 as a fold-out adds
            // index 2 to the indices passed to the range helper.
            PageModels.ToObservableChangeSet<PageModel>()
                .AutoRefresh(pm => pm.FoldOutPageType)
                .Subscribe(_ => UpdateFoldoutPagesString());

            // Must run after _pageModels exists, because it attaches its handler to the collection
            // instance held at this moment.
            AnnouncePageCount();
            
        }

        /// <summary>
        /// Backing fields are set directly after this(), so no change notifications fire during
        /// construction. The extension is expected to include its dot, because FullFileName appends
        /// it straight after the name.
        /// </summary>
        public FileModel(string path, string name, string extension) : this()
        {
            _fileName = name;
            _filePath = path;
            _fileExtension = extension;
        }

        /// <summary>
        /// Splits a full path with System.IO.Path. For example, "scores/Violin 1.pdf" gives path
        /// "scores", name "Violin 1" and extension ".pdf", while a bare "Violin 1.pdf" gives an
        /// empty path. A null result from GetDirectoryName, such as for a root, becomes an empty
        /// string.
        /// </summary>
        public FileModel(string fullFileName) : this()
        {
            _fileName = Path.GetFileNameWithoutExtension(fullFileName);
            _filePath = Path.GetDirectoryName(fullFileName) ?? "";
            _fileExtension = Path.GetExtension(fullFileName);
        }

        /// <summary>
        /// Copies every setting through backing fields, so none of the property setters' side
        /// effects run. The fold-out string is taken as it is rather than rebuilt for the print
        /// type, and NumCopies does not overwrite LastDeskNumber, which is copied separately.
        /// </summary>
        public FileModel(FileModel fileModel) : this()
        {
            // copy constructor, useful for duplicating base file models.
            _fileExtension = fileModel.FileExtension;
            _filePath = fileModel.FilePath;
            _fileName = fileModel.FileName;
            
            _isSelected = fileModel.IsSelected;
            _pagesToPrintString = fileModel.PagesToPrintString;
            _printedPageSize = fileModel.PrintedPageSize;
            _selectedPrintType = fileModel.SelectedPrintType;
            _foldOutPagesString = fileModel.FoldoutPagesString;
            _numCopies = fileModel.NumCopies;

            // Numbering.
            _addNumbering = fileModel.AddNumbering;
            _overrideNumbering = fileModel.OverrideNumbering;
            _partNumbersToPrintString = fileModel.PartNumbersToPrintString;
            _totalNumParts = fileModel.TotalNumParts;
            _numberLocation = fileModel.NumberLocation;
            _pagesToNumber = fileModel.PagesToNumber;
            _partNumberOverride = fileModel.PartNumberOverride;
            _deskNumberPrefix = fileModel.DeskNumberPrefix;

            foreach (var pageModel in fileModel.PageModels)
            {
                _pageModels.Add(pageModel);
            }
            _foldOutPagesString = fileModel.FoldoutPagesString;
            _firstDeskNumber = fileModel.FirstDeskNumber;
            _lastDeskNumber = fileModel.LastDeskNumber;

            Password = fileModel.Password;
            _isProtected = fileModel.IsProtected;

            _playerWithinOrchestraIndex = fileModel.PlayerWithinOrchestraIndex;
            _playerWithinSectionIndex = fileModel.PlayerWithinSectionIndex;
            _subNumber = fileModel.SubNumber;
            _subNumberText = fileModel.SubNumberText;
            _combinedCount = fileModel.CombinedCount;
            _highestNumberInSet = fileModel.HighestNumberInSet;
            
            _copyNumbering = fileModel.CopyNumbering;
            _firstLabel = fileModel.FirstLabel;
            _firstSubLabel = fileModel.FirstSubLabel;
            _totalOverride = fileModel.TotalOverride;
            CopyLabels = fileModel.CopyLabels;
            DefaultCopyNumbers = fileModel.DefaultCopyNumbers;
        }

        /// <summary>
        /// Any change to the collection (add, remove, replace or reset) raises NumPages, since
        /// NumPages is a computed count with no backing field of its own to notify from.
        /// </summary>
        private void AnnouncePageCount()
        {
            // Subscribe to the CollectionChanged event of the ObservableCollection
            _pageModels.CollectionChanged += (_, _) =>
            {
                this.RaisePropertyChanged(nameof(NumPages));
            };
        }
        

        /// <summary>
        /// The base version adds exactly one blank page. None of the constructors call it, so
        /// NumPages stays 0 until a caller invokes it or adds pages, and each extra call appends
        /// another page rather than replacing the existing ones.
        /// </summary>
        public virtual void InitialisePages()
        {
            // In a derived class (e.g. MusicFileModel), first find the number of pages then add page models.
            PageModels.Add(new PageModel());
        }

        /// <summary>
        /// One page to render per page number, in the order given, each marked with the copy it
        /// belongs to.
        /// </summary>
        public virtual Queue<RenderablePageModel> GetPagesToRender(List<int> pageNumbers, int copyNumber) =>
            new(pageNumbers.Select(pageNumber => new RenderablePageModel(pageNumber, copyNumber, NumCopies)));

        public Guid Id => _id;
        
        /// <summary>
        /// Setting the name also raises the computed names that include it. "Thumbnail" and "Image"
        /// are raised by string because no members of those names are declared here, so the
        /// compiler does not check those names. These extra raises fire even when the value is
        /// unchanged.
        /// </summary>
        public string FileName
        {
            get => _fileName;
            set
            {
                this.RaiseAndSetIfChanged(ref _fileName, value);
                this.RaisePropertyChanged(nameof(FullFileName));
                this.RaisePropertyChanged(nameof(FileNameExtension));
                this.RaisePropertyChanged("Thumbnail");
                this.RaisePropertyChanged("Image");
            }
        }

        /// <summary>
        /// FileNameExtension is not raised here because it does not include the folder.
        /// </summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                this.RaiseAndSetIfChanged(ref _filePath, value);
                this.RaisePropertyChanged(nameof(FullFileName));
                this.RaisePropertyChanged("Thumbnail");
                this.RaisePropertyChanged("Image");
            }
        }

        public string FileExtension
        {
            get => _fileExtension;
            set
            {
                this.RaiseAndSetIfChanged(ref _fileExtension, value);
                this.RaisePropertyChanged(nameof(FullFileName));
                this.RaisePropertyChanged(nameof(FileNameExtension));
                this.RaisePropertyChanged("Thumbnail");
                this.RaisePropertyChanged("Image");
            }
        }

        /// <summary>
        /// Recomputed on each read. For example, path "scores", name "Violin 1" and extension
        /// ".pdf" give "Violin 1.pdf" joined to "scores" with the platform's separator, and an
        /// empty path yields just "Violin 1.pdf".
        /// </summary>
        public string FullFileName => Path.Combine(_filePath, _fileName + _fileExtension);

        public string FileNameExtension => _fileName + _fileExtension;
        public bool IsSelected 
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        /// <summary>
        /// Counts page models, so it is 0 until pages are added, and it is the page count handed to
        /// the range helpers below.
        /// </summary>
        public int NumPages => _pageModels.Count;

        public string PagesToPrintString
        {
            get => _pagesToPrintString;
            set
            {
                // PagesToPrint has no backing field, so its change is announced here, and it is
                // reparsed on every read.
                this.RaiseAndSetIfChanged(ref _pagesToPrintString, value);
                this.RaisePropertyChanged(nameof(PagesToPrint));
            }
        }

        /// <summary>
        /// Builds a new list on every access by handing the range text and NumPages to
        /// PageRangeHelper. Its only difference from FoldoutPages is the final flag, which is true
        /// here.
        /// </summary>
        public List<int> PagesToPrint => PageRangeHelper.GetPageNumbersFromPageRangeString(PagesToPrintString, NumPages, true).ToList();

        public bool IsDemoFile
        {
            get => _isDemoFile;
            set => this.RaiseAndSetIfChanged(ref _isDemoFile, value);
        }

        public string? Password { get; set; }
        public bool IsProtected
        {
            get => _isProtected;
            set => this.RaiseAndSetIfChanged(ref _isProtected, value);
        }

        public IPaper? PrintedPageSize
        {
            get => _printedPageSize;
            set => this.RaiseAndSetIfChanged(ref _printedPageSize, value);
        }
        public PrintType? SelectedPrintType {
            get => _selectedPrintType;
            set
            {
                // Runs the fold-out logic after storing the value, even when the value did not
                // change. Clearing only empties the string, and each page keeps its
                // FoldOutPageType. Switching back to a double-sided, booklet or two-up type or null
                // therefore rebuilds the same list from the pages.
                this.RaiseAndSetIfChanged(ref _selectedPrintType, value);
                // Reset the fold out pages if not applicable.
                if (value is PrintType.SingleSided or PrintType.Accordion)
                {
                    FoldoutPagesString = string.Empty;
                }
                // Otherwise update fold out pages as they may be visible.
                else UpdateFoldoutPagesString();
            }
        }

        public IObservable<bool> FoldOutPagesEnabledObservable { get; }

        /// <summary>
        /// May be assigned directly, but any later change to a page's fold-out type or to the print
        /// type replaces it with the string rebuilt from PageModels.
        /// </summary>
        public string FoldoutPagesString
        {
            get => _foldOutPagesString;
            set
            {
                this.RaiseAndSetIfChanged(ref _foldOutPagesString, value);
                this.RaisePropertyChanged(nameof(FoldoutPages));
            }
        }

        public List<int> FoldoutPages => PageRangeHelper.GetPageNumbersFromPageRangeString(FoldoutPagesString, NumPages, false).ToList();

        /// <summary>
        /// Pairs each page with its zero-based position before filtering, so the indices follow
        /// PageModels order. For example, four pages where only those at positions 1 and 3 have a
        /// type other than None yield two models, with PageIndex 1 and 3. The query is lazy and
        /// re-runs on each enumeration.
        /// </summary>
        public IEnumerable<FoldOutPageModel> FoldOutPageModels => _pageModels
            .Select((PageModel, Index) => new { PageModel, Index })
            .Where(item => item.PageModel.FoldOutPageType != FoldOutPageType.None)
            .Select(item => new FoldOutPageModel(item.Index, item.PageModel.FoldOutPageType));

        /// <summary>
        /// Assigns through the FoldoutPagesString setter, so FoldoutPages is announced too. With no
        /// fold-out pages, the helper receives an empty sequence.
        /// </summary>
        private void UpdateFoldoutPagesString()
        {
            var indexArray = FoldOutPageModels.Select(fp => fp.PageIndex);
            FoldoutPagesString = PageRangeHelper.GetPageRangeFromPageIndices(indexArray);
        }
        /// <summary>
        /// Every set, changed or not, copies the count into LastDeskNumber. For example, NumCopies
        /// = 4 gives LastDeskNumber 4 regardless of FirstDeskNumber, and a value later assigned to
        /// LastDeskNumber lasts only until NumCopies is set again.
        /// </summary>
        public int NumCopies {
            get => _numCopies;
            set
            {
                this.RaiseAndSetIfChanged(ref _numCopies, value);
                LastDeskNumber = value;
            }
        }

        public int FirstDeskNumber{
            get => _firstDeskNumber;
            set => this.RaiseAndSetIfChanged(ref _firstDeskNumber, value);
        }

        public int LastDeskNumber{
            get => _lastDeskNumber;
            set => this.RaiseAndSetIfChanged(ref _lastDeskNumber, value);
        }
        /// <summary>
        /// Switching numbering off clears DeskNumberPrefix to null, and switching it back on does
        /// not restore the old prefix. OverrideNumberingEnabled follows this flag through its own
        /// subscription in the constructor.
        /// </summary>
        public bool AddNumbering
        {
            get => _addNumbering;
            set
            {
                this.RaiseAndSetIfChanged(ref _addNumbering, value);
                if (!value)
                {
                    DeskNumberPrefix = null;
                }
            }
        }

        public string? DeskNumberPrefix{
            get => _deskNumberPrefix;
            set => this.RaiseAndSetIfChanged(ref _deskNumberPrefix, value);
        }

        public bool OverrideNumbering
        {
            get => _overrideNumbering;
            set => this.RaiseAndSetIfChanged(ref _overrideNumbering, value);
        }

        public string PartNumbersToPrintString
        {
            get => _partNumbersToPrintString;
            set => this.RaiseAndSetIfChanged(ref _partNumbersToPrintString, value);
        }
        
        public List<int> PartNumbersToPrint => _partNumbersToPrint.Value;

        public int TotalNumParts
        {
            get => _totalNumParts;
            set => this.RaiseAndSetIfChanged(ref _totalNumParts, value);
        }

        // Reflect the state of addNumbering and overrideNumbering
        // properties using overrideNumberingEnabled.
        public bool OverrideNumberingEnabled => _overrideNumberingEnabled.Value;

        public PageLocation NumberLocation
        {
            get => _numberLocation;
            set => this.RaiseAndSetIfChanged(ref _numberLocation, value);
        }

        public PagesToAddTo PagesToNumber
        {
            get => _pagesToNumber;
            set => this.RaiseAndSetIfChanged(ref _pagesToNumber, value);
        }

        public int PartNumberOverride
        {
            get => _partNumberOverride;
            set => this.RaiseAndSetIfChanged(ref _partNumberOverride, value);
        }

        private WorkModel? _workDetails;
        public WorkModel? WorkDetails
        {
            get => _workDetails;
            set => this.RaiseAndSetIfChanged(ref _workDetails, value);
        }
        
        private SectionModel? _sectionDetails;
        public SectionModel? SectionDetails
        {
            get => _sectionDetails;
            set => this.RaiseAndSetIfChanged(ref _sectionDetails, value);
        }

        private string? _partAbbreviations;
        public string? PartAbbreviations
        {
            get => _partAbbreviations;
            set => this.RaiseAndSetIfChanged(ref _partAbbreviations, value);
        }

        private string? _partInstruments;
        public string? PartInstruments
        {
            get => _partInstruments;
            set => this.RaiseAndSetIfChanged(ref _partInstruments, value);
        }

        private int? _playerWithinOrchestraIndex;
        public int? PlayerWithinOrchestraIndex
        {
            get => _playerWithinOrchestraIndex;
            set => this.RaiseAndSetIfChanged(ref _playerWithinOrchestraIndex, value);
        }

        private int? _playerWithinSectionIndex;
        public int? PlayerWithinSectionIndex
        {
            get => _playerWithinSectionIndex;
            set => this.RaiseAndSetIfChanged(ref _playerWithinSectionIndex, value);
        }

        private int? _subNumber;
        public int? SubNumber
        {
            get => _subNumber;
            set => this.RaiseAndSetIfChanged(ref _subNumber, value);
        }

        private string? _subNumberText;
        public string? SubNumberText
        {
            get => _subNumberText;
            set => this.RaiseAndSetIfChanged(ref _subNumberText, value);
        }

        private int? _combinedCount;
        public int? CombinedCount
        {
            get => _combinedCount;
            set => this.RaiseAndSetIfChanged(ref _combinedCount, value);
        }

        private int? _highestNumberInSet;
        public int? HighestNumberInSet
        {
            get => _highestNumberInSet;
            set => this.RaiseAndSetIfChanged(ref _highestNumberInSet, value);
        }

        private CopyNumberingSettings? _copyNumbering;
        public CopyNumberingSettings? CopyNumbering
        {
            get => _copyNumbering;
            set => this.RaiseAndSetIfChanged(ref _copyNumbering, value);
        }

        private int? _firstLabel;
        public int? FirstLabel
        {
            get => _firstLabel;
            set => this.RaiseAndSetIfChanged(ref _firstLabel, value);
        }

        private int? _firstSubLabel;
        public int? FirstSubLabel
        {
            get => _firstSubLabel;
            set => this.RaiseAndSetIfChanged(ref _firstSubLabel, value);
        }

        private int? _totalOverride;
        public int? TotalOverride
        {
            get => _totalOverride;
            set => this.RaiseAndSetIfChanged(ref _totalOverride, value);
        }

        private CopyLabelStart? _copyLabelsStart;
        public CopyLabelStart? CopyLabelsStart
        {
            get => _copyLabelsStart;
            set => this.RaiseAndSetIfChanged(ref _copyLabelsStart, value);
        }

        /// <summary>
        /// Plain auto-properties, so unlike the neighbouring properties, assigning them raises no
        /// change notification.
        /// </summary>
        public IReadOnlyDictionary<int, string>? CopyLabels { get; set; }
        public CopyNumbersDefaults? DefaultCopyNumbers { get; set; }

        /// <summary>
        /// Nothing in this class computes these copy-label values. They hold whatever a caller
        /// assigns and only announce the change.
        /// </summary>
        private string? _copyLabelsSummary;
        public string? CopyLabelsSummary
        {
            get => _copyLabelsSummary;
            set => this.RaiseAndSetIfChanged(ref _copyLabelsSummary, value);
        }

        private IReadOnlyList<string>? _copyLabelTexts;
        public IReadOnlyList<string>? CopyLabelTexts
        {
            get => _copyLabelTexts;
            set => this.RaiseAndSetIfChanged(ref _copyLabelTexts, value);
        }

        private IReadOnlyDictionary<CopyTotal, int?>? _copyTotalCounts;
        public IReadOnlyDictionary<CopyTotal, int?>? CopyTotalCounts
        {
            get => _copyTotalCounts;
            set => this.RaiseAndSetIfChanged(ref _copyTotalCounts, value);
        }

        private int? _copyLabelsCounted;
        public int? CopyLabelsCounted
        {
            get => _copyLabelsCounted;
            set => this.RaiseAndSetIfChanged(ref _copyLabelsCounted, value);
        }

        // Page models
        private ExtendedObservableCollection<PageModel> _pageModels = new();
        /// <summary>
        /// Exposes the one collection that the constructor subscriptions watch. There is no setter,
        /// so callers change the pages by mutating this collection in place.
        /// </summary>
        public ExtendedObservableCollection<PageModel> PageModels => _pageModels;

        // Page manipulation
        public void TriggerPageUpdates()
        {
            // Iterate over the pageModels collection to notify each page to redraw
            foreach (var pageModel in PageModels)
            {
                pageModel.Version++; // notify page to redraw
            }
        }

        /// <summary>
        /// Indices are zero-based positions in PageModels. Duplicates are not removed, so [0, 0, 2]
        /// bumps page 0's Version twice and page 2's once.
        /// </summary>
        public void TriggerPageUpdates(IEnumerable<int> pageIndices)
        {
            foreach (var index in pageIndices)
            {
                // Notify the page that it should redraw
                PageModels[index].Version++;
            }
        }
    }
}
