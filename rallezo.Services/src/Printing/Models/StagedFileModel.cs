/*
 * Wraps a FileModel as one copy of a print run, holding the queue of pages still to render and the
 * copy number. Init turns an IFile plus copy number into a staged file, choosing the PDF subtype
 * when the runtime type is exactly PDFFileModel. Create builds a new staged file from an existing
 * one with a different page queue, carrying the copy number over.
 */
using rallezo.Services.FileNaming.Models;
using ReactiveUI;
using System;
using System.Collections.Generic;

namespace rallezo.Services.Printing.Models;

public class StagedFileModel : FileModel, IStagedFile
{
    private Queue<RenderablePageModel> _pagesToRender;

    public StagedFileModel(FileModel fileModel, int copyNumber) : base(fileModel)
    {
        // The queue is built from the file's PagesToPrint for this copy number.
        _pagesToRender = fileModel.GetPagesToRender(fileModel.PagesToPrint, copyNumber);
        CopyNumber = copyNumber;

        // Notifies listeners of the two page-string properties once the queue and copy number are
        // in place.
        this.RaisePropertyChanged(nameof(PagesToPrintString));
        this.RaisePropertyChanged(nameof(FoldoutPagesString));
    }

    public StagedFileModel(StagedFileModel fileModel, Queue<RenderablePageModel> pagesToRender) : base(fileModel)
    {
        // The given queue is stored as is, so the caller and this object share it.
        _pagesToRender = pagesToRender;
        CopyNumber = fileModel.CopyNumber;

        this.RaisePropertyChanged(nameof(PagesToPrintString));
        this.RaisePropertyChanged(nameof(FoldoutPagesString));
    }
    public Queue<RenderablePageModel> PagesToRender
    {
        get => _pagesToRender;
        set => this.RaiseAndSetIfChanged(ref _pagesToRender, value);
    }

    public int CopyNumber { get; set; }

    /// <summary>
    /// Initializing via a Func<T> since interfaces and constructors do not get along
    /// </summary>
    public static Func<IFile, int, IStagedFile> Init = (IFile fileModel, int copyNumber) =>
    {
        // Compares the exact runtime type, so only an instance of PDFFileModel itself takes the
        // PDF branch.
        if (fileModel.GetType() == typeof(PDFFileModel))
        {
            return new StagedPDFFileModel(fileModel as PDFFileModel, copyNumber);
        }
        else
        {
            return new StagedFileModel(fileModel as FileModel, copyNumber);
        }
    };

    public static Func<IStagedFile, Queue<RenderablePageModel>, IStagedFile> Create = (IStagedFile fileModel, Queue<RenderablePageModel> pagesToRender) =>
    {
        // Same exact-type check, keeping a staged PDF file a StagedPDFFileModel after it gets a
        // new queue.
        if (fileModel.GetType() == typeof(StagedPDFFileModel))
        {
            return new StagedPDFFileModel(fileModel as StagedPDFFileModel, pagesToRender);
        }
        else
        {
            return new StagedFileModel(fileModel as StagedFileModel, pagesToRender);
        }
    };
}
