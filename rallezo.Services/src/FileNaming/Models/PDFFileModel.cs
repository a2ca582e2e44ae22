/*
 * Represents a PDF file whose constructors all forward to FileModel, with an override that turns a
 * list of page numbers into a render queue.
 */
using rallezo.Services.Printing.Models;
using System.Collections.Generic;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// A PDF file.
/// </summary>
public class PDFFileModel : FileModel
{
    public PDFFileModel()
    {
    }

    public PDFFileModel(string path, string name, string extension) : base(path, name, extension)
    {
    }

    public PDFFileModel(string fullFileName) : base(fullFileName)
    {
    }

    public PDFFileModel(PDFFileModel fileModel) : base(fileModel)
    {
    }

    /// <summary>
    /// Gets the pages to render, one <see cref="RenderablePageModel"/> per page number, in order.
    /// </summary>
    /// <param name="pageNumbers">The numbers of the pages to render.</param>
    /// <param name="copyNumber">The copy the pages belong to.</param>
    public override Queue<RenderablePageModel> GetPagesToRender(
        List<int> pageNumbers, int copyNumber)
    {
        // Pages are queued in the order given, each tagged with the same copy number and this
        // file's NumCopies; an empty list gives an empty queue, and a repeated number is queued
        // twice.
        Queue<RenderablePageModel> q = new();
        foreach (int pageNumber in pageNumbers)
        {
            q.Enqueue(
                new RenderablePageModel(pageNumber, copyNumber, NumCopies)
            );
        }

        return q;
    }
}
