/*
 * Reactive view of one part file. It holds the file's name and path parts, page count and page
 * models, and every per-file print setting: pages, foldouts, copies, paper, print type and part
 * numbering. It also holds the work, section and player details used in the file's name. Several
 * settings pair a settable string with a read-only list of numbers, such as pages to print,
 * foldout pages and part numbers to print. GetPagesToRender turns the chosen page numbers and a
 * copy number into a queue of pages to render.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing.Models;
using rallezo.Infrastructure.Collections;
using ReactiveUI;
using System;
using System.Collections.Generic;

namespace rallezo.Services.FileNaming.Models;

public interface IFile : IReactiveObject
{
    Guid Id { get; }
    string FileName { get; set; }
    string FilePath { get; set; }
    string FileExtension { get; set; }
    string FullFileName { get; }
    string TempFullFileName { get; }
    string FileNameExtension { get; }
    bool IsSelected { get; set; }
    bool IsDemoFile { get; set; }
    int NumPages { get; }

    string PagesToPrintString { get; set; }
    List<int> PagesToPrint { get; }
    IPaper? PrintedPageSize { get; set; }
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
    /// <summary>
    /// Read-only, unlike OverrideNumbering, which callers can set.
    /// </summary>
    bool OverrideNumberingEnabled { get; }
    PageLocation NumberLocation { get; set; }
    PagesToAddTo PagesToNumber { get; set; }
    int PartNumberOverride { get; set; }

    Queue<RenderablePageModel> GetPagesToRender(List<int> pageNumbers, int copyNumber);

    WorkModel WorkDetails { get; set; }

    string PartInstruments { get; set; }
    string PartAbbreviations { get; set; }

    int? PlayerWithinOrchestraIndex { get; set; }
    int? PlayerWithinSectionIndex { get; set; }
    SectionModel? SectionDetails { get; set; }

    ExtendedObservableCollection<PageModel> PageModels { get; }

    void InitialisePages();
}
