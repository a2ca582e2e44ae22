/*
 * PDF counterpart of StagedFileModel, built on PDFFileModel, with the same two constructors, page
 * queue and copy number. StagedFileModel.Init and Create select this type by exact runtime type.
 */
using rallezo.Services.FileNaming.Models;
using ReactiveUI;
using System.Collections.Generic;

namespace rallezo.Services.Printing.Models;

public class StagedPDFFileModel : PDFFileModel, IStagedFile
{
    private Queue<RenderablePageModel> _pagesToRender;

    public StagedPDFFileModel(PDFFileModel fileModel, int copyNumber) : base(fileModel)
    {
        // The queue comes from PagesToPrint for the given copy number.
        _pagesToRender = fileModel.GetPagesToRender(fileModel.PagesToPrint, copyNumber);
        CopyNumber = copyNumber;

        this.RaisePropertyChanged(nameof(PagesToPrintString));
        this.RaisePropertyChanged(nameof(FoldoutPagesString));
    }

    public StagedPDFFileModel(StagedPDFFileModel fileModel, Queue<RenderablePageModel> pagesToRender) : base(fileModel)
    {
        // Stores the caller's queue without copying it and keeps the source's copy number.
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
}
