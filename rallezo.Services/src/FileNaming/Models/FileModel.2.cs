/*
 * Holds the print and numbering settings for one file, together with its list of pages, as a
 * ReactiveUI object whose setters raise change notifications for the property and for the values
 * derived from it. The parameterless constructor sets up three reactive links. Part numbers are
 * parsed from their range text, the override flag needs both numbering switches on, and a
 * subscription rebuilds the fold-out range text whenever pages are added or removed or change
 * their FoldOutPageType. Fold-out settings flow two ways: pages drive FoldoutPagesString, and
 * choosing a non-fold print type clears that text without touching the pages. Every other
 * constructor chains to the parameterless one first, so these links exist before any field is set.
 */
using DynamicData;
using DynamicData.Binding;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Collections;
using rallezo.Infrastructure.Helpers;
using rallezo.Services.FileNaming.Models.Events;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing.Models;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;


namespace rallezo.Services.FileNaming.Models
{
    public class FileModel : ReactiveObject, IFile
    {
        public FileModel() : base()
        {
            // PartNumbersToPrint is recomputed whenever PartNumbersToPrintString changes, read as a
            // range such as "1-3, 5".
            _partNumbersToPrint = this
                .WhenAnyValue(x => x.PartNumbersToPrintString)
                .Select(x => PageRangeHelper.GetPageNumbersFromPageRangeString(x).ToList())
                .ToProperty(this, x => x.PartNumbersToPrint);

            // OverrideNumberingEnabled is true only when AddNumbering and OverrideNumbering are
            // both true; for example, AddNumbering false with OverrideNumbering true gives false.
            _overrideNumberingEnabled = this
                .WhenAnyValue(x => x.AddNumbering, x => x.OverrideNumbering)
                .Select(x => x.Item1 == true && x.Item2 == true)
                .ToProperty(this, x => x.OverrideNumberingEnabled);

            // Emits true for the three fold print types and false for any other value, including
            // null; this is the same set that the SelectedPrintType setter checks.
            FoldOutPagesEnabledObservable = this.WhenAnyValue(x => x.SelectedPrintType)
                .Select(x => x == PrintType.SideFoldPages || x == PrintType.SaddleFoldAndSideFold || x == PrintType.SaddleFoldPages);

            // AutoRefresh turns a FoldOutPageType change on any page into a change-set event, so
            // editing one page's type, as well as adding or removing pages, rewrites
            // FoldoutPagesString.
            PageModels.ToObservableChangeSet()
                .AutoRefresh(pm => pm.FoldOutPageType)
                .Subscribe(
                    _ => UpdateFoldoutPagesString()
                );
        }

        /// <summary>
        /// Fields are assigned directly, so no change notifications fire here; because FullFileName
        /// joins name and extension with no separator, the extension must carry its own dot, such
        /// as ".pdf".
        /// </summary>
        public FileModel(string path, string name, string extension) : this()
        {
            _fileName = name;
            _filePath = path;
            _fileExtension = extension;
        }

        /// <summary>
        /// For example, "scores/part1.pdf" gives name "part1", path "scores" and extension ".pdf";
        /// when GetDirectoryName returns null, FilePath becomes empty instead.
        /// </summary>
        public FileModel(string fullFileName) : this()
        {
            _fileName = Path.GetFileNameWithoutExtension(fullFileName);
            _filePath = Path.GetDirectoryName(fullFileName) ?? "";
            _fileExtension = Path.GetExtension(fullFileName);
        }

        /// <summary>
        /// Settings are copied straight into fields, so no setter logic runs and NumCopies cannot
        /// overwrite the copied LastDeskNumber. Id is new because _id is initialised per instance.
        /// Fields not listed here, such as IsDemoFile, WorkDetails and SectionDetails, keep their
        /// defaults.
        /// </summary>
        public FileModel(FileModel fileModel) : this()
        {
            _fileExtension = fileModel.FileExtension;
            _filePath = fileModel.FilePath;
            _fileName = fileModel.FileName;
            _isSelected = fileModel.IsSelected;
            _pagesToPrintString = fileModel.PagesToPrintString;
            _printedPageSize = fileModel.PrintedPageSize;
            _selectedPrintType = fileModel.SelectedPrintType;
            _foldOutPagesString = fileModel.FoldoutPagesString;
            _numCopies = fileModel.NumCopies;
            _addNumbering = fileModel.AddNumbering;
            _overrideNumbering = fileModel.OverrideNumbering;
            _partNumbersToPrintString = fileModel.PartNumbersToPrintString;
            _totalNumParts = fileModel.TotalNumParts;
            _numberLocation = fileModel.NumberLocation;
            _pagesToNumber = fileModel.PagesToNumber;
            _partNumberOverride = fileModel.PartNumberOverride;
            _deskNumberPrefix = fileModel.DeskNumberPrefix;
            // The copy takes the same PageModels collection instance as the source, so adding,
            // removing or editing pages through either object affects both.
            _pageModels = fileModel.PageModels;
            // The subscription made by this() watched the collection that was just replaced, so it
            // is made again for the shared collection; after this, a fold-out change on a page
            // updates FoldoutPagesString on both this copy and the source.
            PageModels.ToObservableChangeSet()
                .AutoRefresh(pm => pm.FoldOutPageType)
                .Subscribe(
                    _ => UpdateFoldoutPagesString()
                );
            _firstDeskNumber = fileModel.FirstDeskNumber;
            _lastDeskNumber = fileModel.LastDeskNumber;
        }

        /// <summary>
        /// Appends one blank page to PageModels; each call adds another page, and each addition
        /// runs the fold-out subscription.
        /// </summary>
        public virtual void InitialisePages()
        {
            PageModels.Add(new PageModel());
        }


        #region Fields

        /// <summary>
        /// A new value is made for every instance, including copies, so Id never carries over from
        /// a source object.
        /// </summary>
        Guid _id = Guid.NewGuid();
        protected string _fileName = "";
        protected string _filePath = "";
        protected string _fileExtension = "";
        protected bool _isSelected;
        protected int _currentPageNumber = 1;
        protected string _pagesToPrintString = "";
        protected int _numCopies;
        protected IPaper? _printedPageSize;

        protected PrintType? _selectedPrintType;
        protected string _foldOutPagesString = "";

        protected bool _addNumbering;
        protected bool _overrideNumbering;

        protected string _partNumbersToPrintString = "";
        /// <summary>
        /// Backing helper for PartNumbersToPrint; it caches the last parsed list, so reads do not
        /// parse the text again.
        /// </summary>
        protected ObservableAsPropertyHelper<List<int>> _partNumbersToPrint;

        protected int _totalNumParts = 0;

        protected ObservableAsPropertyHelper<bool> _overrideNumberingEnabled;

        protected PageLocation _numberLocation;
        protected PagesToAddTo _pagesToNumber;

        protected int _partNumberOverride = 0;

        bool _isDemoFile = false;
        private string? _deskNumberPrefix;


        #endregion

        #region Properties

        public Guid Id => _id;

        public string FileName
        {
            get => _fileName;
            set
            {
                // The derived path properties and the "Thumbnail" and "Image" names are announced
                // after the set, so bindings to them refresh; these extra notifications fire even
                // when the value did not change.
                this.RaiseAndSetIfChanged(ref _fileName, value);
                this.RaisePropertyChanged(nameof(FullFileName));
                this.RaisePropertyChanged(nameof(TempFullFileName));
                this.RaisePropertyChanged(nameof(FileNameExtension));
                this.RaisePropertyChanged("Thumbnail");
                this.RaisePropertyChanged("Image");
            }
        }
        public string FilePath
        {
            get => _filePath;
            set
            {
                this.RaiseAndSetIfChanged(ref _filePath, value);
                this.RaisePropertyChanged(nameof(FullFileName));
                this.RaisePropertyChanged(nameof(TempFullFileName));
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
                this.RaisePropertyChanged(nameof(TempFullFileName));
                this.RaisePropertyChanged(nameof(FileNameExtension));
                this.RaisePropertyChanged("Thumbnail");
                this.RaisePropertyChanged("Image");
            }
        }

        /// <summary>
        /// Joins the folder with the name plus extension; for example, path "scores", name "part1"
        /// and extension ".pdf" give "part1.pdf" inside "scores".
        /// </summary>
        public string FullFileName => Path.Combine(_filePath, _fileName + _fileExtension);
        /// <summary>
        /// The same folder and name with a "temp_" prefix, for example "temp_part1.pdf" inside
        /// "scores".
        /// </summary>
        public string TempFullFileName => Path.Combine(_filePath, "temp_" + _fileName + _fileExtension);

        public string FileNameExtension => _fileName + _fileExtension;

        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        /// <summary>
        /// Counts PageModels, so the range parsing in PagesToPrint and FoldoutPages depends on the
        /// current page list.
        /// </summary>
        public int NumPages => PageModels.Count;

        public string PagesToPrintString
        {
            get => _pagesToPrintString;
            set
            {
                // PagesToPrint is computed on each read, so raising its notification here is what
                // makes bindings read it again.
                this.RaiseAndSetIfChanged(ref _pagesToPrintString, value);
                this.RaisePropertyChanged(nameof(PagesToPrint));
            }
        }
        /// <summary>
        /// Parsed again on every read with NumPages passed in, so adding or removing pages can
        /// change the result without PagesToPrintString changing and without any notification.
        /// </summary>
        public List<int> PagesToPrint => PageRangeHelper.GetPageNumbersFromPageRangeString(PagesToPrintString, NumPages, true).ToList();
        public bool IsDemoFile
        {
            get => _isDemoFile;
            set => this.RaiseAndSetIfChanged(ref _isDemoFile, value); 
        }

        public IPaper? PrintedPageSize
        {
            get => _printedPageSize;
            set => this.RaiseAndSetIfChanged(ref _printedPageSize, value);
        }

		public PrintType? SelectedPrintType
		{
            get => _selectedPrintType;
			set
			{
                this.RaiseAndSetIfChanged(ref _selectedPrintType, value);
                // A non-null type outside the three fold types clears the fold-out text, while
                // null or a fold type rebuilds it from the pages. Pages keep their FoldOutPageType
                // either way, so switching to another type and back to SideFoldPages restores the
                // same range.
                if(value != null && value != PrintType.SideFoldPages && value != PrintType.SaddleFoldPages && value != PrintType.SaddleFoldAndSideFold)
                {
                    FoldoutPagesString = string.Empty;
                }
                else
                {
                    UpdateFoldoutPagesString();
                 }
            }
		}

        public IObservable<bool> FoldOutPagesEnabledObservable { get;  }

        public string FoldoutPagesString
		{
			get => _foldOutPagesString;
			set
			{
				this.RaiseAndSetIfChanged(ref _foldOutPagesString, value);
                this.RaisePropertyChanged(nameof(FoldoutPages));
			}
		}
		/// <summary>
		/// Uses the same parser as PagesToPrint but with false as the last argument; it is
		/// announced whenever FoldoutPagesString is set.
		/// </summary>
		public List<int> FoldoutPages => PageRangeHelper.GetPageNumbersFromPageRangeString(FoldoutPagesString, NumPages, false).ToList();
        /// <summary>
        /// Index is the zero-based position in PageModels, and the list is built again on each
        /// read. For example, four pages where only the second and third are not None give
        /// PageIndex 1 and 2.
        /// </summary>
        public IEnumerable<FoldOutPageModel> FoldOutPageModels => _pageModels
                .Select((PageModel, Index) => new { PageModel, Index })
                .Where(item => item.PageModel.FoldOutPageType != FoldOutPageType.None)
                .Select(item => new FoldOutPageModel(item.Index, item.PageModel.FoldOutPageType));

        /// <summary>
        /// Assigns through the FoldoutPagesString setter so that FoldoutPages is announced as well.
        /// </summary>
        private void UpdateFoldoutPagesString()
        {
            var indices = FoldOutPageModels.Select(fp => fp.PageIndex);  
            FoldoutPagesString = PageRangeHelper.GetPageRangeFromPageIndices(indices);
        }


		public int NumCopies
		{
			get => _numCopies;
			set
			{
				this.RaiseAndSetIfChanged(ref _numCopies, value);
                // Every change to the copy count also resets LastDeskNumber; for example,
                // NumCopies = 4 makes LastDeskNumber 4 while FirstDeskNumber keeps its value (1 by
                // default).
                LastDeskNumber = value;
			}
		}

		public int FirstDeskNumber
        {
            get => _firstDeskNumber;
            set => this.RaiseAndSetIfChanged(ref _firstDeskNumber, value);
        }

        public int LastDeskNumber
        {
            get => _lastDeskNumber;
            set => this.RaiseAndSetIfChanged(ref _lastDeskNumber, value);
        }

        public bool AddNumbering
        {
            get => _addNumbering;
            set
            {
                this.RaiseAndSetIfChanged(ref _addNumbering, value);
                // Turning numbering off drops the prefix, and turning it back on leaves the prefix
                // null until it is set again.
                if(!value) DeskNumberPrefix = null;
            }
        }

        public string? DeskNumberPrefix
        {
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
        /// <summary>
        /// Read-only; it follows AddNumbering and OverrideNumbering through the pipeline built in
        /// the constructor.
        /// </summary>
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

        WorkModel? _workDetails;
        private SectionModel? _sectionDetails;
        private string? _partAbbreviations;
        private string? _partInstruments;
        private int? _playerWithinOrchestraIndex;
        private int? _playerWithinSectionIndex;
        /// <summary>
        /// Desk numbers start at 1, and the NumCopies setter moves the last one.
        /// </summary>
        private int _firstDeskNumber = 1;
        private int _lastDeskNumber = 1;

        public WorkModel? WorkDetails 
        { 
            get => _workDetails;
            set => this.RaiseAndSetIfChanged(ref _workDetails, value);
        }

        public SectionModel? SectionDetails 
        { 
            get => _sectionDetails;
            set => this.RaiseAndSetIfChanged(ref _sectionDetails, value);
        }
        public string? PartAbbreviations
        { 
            get => _partAbbreviations; 
            set => this.RaiseAndSetIfChanged(ref _partAbbreviations, value); 
        }

        public string? PartInstruments 
        { 
            get => _partInstruments;
            set => this.RaiseAndSetIfChanged(ref _partInstruments, value); 
        }
        public int? PlayerWithinOrchestraIndex
        { 
            get => _playerWithinOrchestraIndex;
            set => this.RaiseAndSetIfChanged(ref _playerWithinOrchestraIndex, value); 
        }

        public int? PlayerWithinSectionIndex
        { 
            get => _playerWithinSectionIndex; 
            set => this.RaiseAndSetIfChanged(ref _playerWithinSectionIndex, value); 
        }

        private ExtendedObservableCollection<PageModel> _pageModels = new ExtendedObservableCollection<PageModel>();
        /// <summary>
        /// The property has only a getter, but the collection itself is mutable and may be shared
        /// with copies made by the copy constructor.
        /// </summary>
        public ExtendedObservableCollection<PageModel> PageModels { get => _pageModels; }

        /// <summary>
        /// Incrementing Version raises PropertyChanged on every page, so anything watching it
        /// re-evaluates even when page content is unchanged.
        /// </summary>
        public void TriggerPageUpdates()
        {
            // This is basically a hack just to retrigger the bindings to the pages when we do things like reorder pages
            foreach(var pageModel in PageModels)
                pageModel.Version++;
        }

        /// <summary>
        /// Only the listed positions are bumped; each index must be a valid position in PageModels,
        /// and a repeated index bumps that page twice.
        /// </summary>
        public void TriggerPageUpdates(IEnumerable<int> pageIndices)
        {
            foreach (var pageIndex in pageIndices)
                PageModels[pageIndex].Version++;
        }
        #endregion
    }

}
