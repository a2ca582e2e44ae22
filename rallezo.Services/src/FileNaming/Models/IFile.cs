/*
 * Describes a part file as the app handles it: its location and name, protection, page count, and
 * print choices. It also holds copy numbering, part and work details, and the page models shown
 * for it. As a ReactiveUI object it can raise property-change notifications, and through Splat it
 * can log. Several values come in pairs, a settable string beside a read-only list of ints: pages
 * to print, fold-out pages and part numbers to print.
 */
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Collections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;

namespace rallezo.Services.FileNaming.Models
{
    public interface IFile : IReactiveObject, IEnableLogger
    {
        Guid Id { get; }

        string FileName { get; set; }

        string FilePath { get; set; }

        /// <summary>
        /// The extension of the file e.g. ".PDF"
        /// </summary>
        string FileExtension { get; set; }

        /// <summary>
        /// Export treats this as the file's current path after rename and delete processing.
        /// </summary>
        string FullFileName { get; }

        string FileNameExtension { get; }

        bool IsSelected { get; set; }

        bool IsDemoFile { get; set; }

        string Password { get; set; }

        bool IsProtected { get; set; }

        /// <summary>
        /// The number of pages. This is re-calculated when the file is loaded and the value is deterministic
        /// depending on your DefaultPageType and the loaded PDF page count.
        /// </summary>
        int NumPages { get; }

        string PagesToPrintString { get; set; }

        /// <summary>
        /// Has no setter; the settable PagesToPrintString is its editable counterpart, and
        /// FoldoutPages and PartNumbersToPrint follow the same pattern.
        /// </summary>
        List<int> PagesToPrint { get; }

        /// <summary>
        /// The paper size, taken from the selected preset paper size or custom
        /// </summary>
        IPaper PrintedPageSize { get; set; }

        PrintType? SelectedPrintType { get; set; }

        string FoldoutPagesString { get; set; }

        List<int> FoldoutPages { get; }

        IEnumerable<FoldOutPageModel> FoldOutPageModels { get; }

        int NumCopies { get; set; }

        bool AddNumbering { get; set; }

        string DeskNumberPrefix { get; set; }

        bool OverrideNumbering { get; set; }

        string PartNumbersToPrintString { get; set; }

        List<int> PartNumbersToPrint { get; }

        int TotalNumParts { get; set; }

        bool OverrideNumberingEnabled { get; }

        PageLocation NumberLocation { get; set; }

        PagesToAddTo PagesToNumber { get; set; }

        int PartNumberOverride { get; set; }

        /// <summary>
        /// Returns a Queue of RenderablePageModel, so callers take pages front first in order; it
        /// needs both the page numbers to render and the copy number.
        /// </summary>
        Queue<RenderablePageModel> GetPagesToRender(List<int> pageNumbers, int copyNumber);

        WorkModel WorkDetails { get; set; }        

        string PartInstruments { get; set; }

        string PartAbbreviations { get; set; }

        int? PlayerWithinOrchestraIndex { get; set; }

        int? PlayerWithinSectionIndex { get; set; }

        /// <summary>
        /// The sub number (within the combined group), or null if it was not combined/absent
        /// </summary>
        int? SubNumber { get; set; }

        /// <summary>
        /// The text for the <see cref="SubNumber"/>
        /// </summary>
        string SubNumberText { get; set; }

        int? CombinedCount { get; set; }

        /// <summary>
        /// The highest number for printing in a stack when there are sub-labels e.g. printing 4.a to 4.c
        /// </summary>
        int? HighestNumberInSet { get; set; }

        CopyNumberingSettings CopyNumbering { get; set; }

        int? FirstLabel { get; set; }

        int? FirstSubLabel { get; set; }

        int? TotalOverride { get; set; }

        /// <summary>
        /// The dictionary is read-only, so changing the labels through this interface means
        /// assigning a whole new map.
        /// </summary>
        IReadOnlyDictionary<int, string> CopyLabels { get; set; }

        CopyNumbersDefaults DefaultCopyNumbers { get; set; }

        /// <summary>
        /// The section printing configuration that was used last time this file was used in a print batch
        /// </summary>
        SectionModel SectionDetails { get; set; }

        /// <summary>
        /// Getter only, so its contents change in place rather than by assigning a new collection.
        /// </summary>
        ExtendedObservableCollection<PageModel> PageModels { get; }

        /// <summary>
        /// Set these up once we have loaded the pdf
        /// </summary>
        /// <returns></returns>
        void InitialisePages();
    }
}
