/*
 * Holds the file, its position among all files, and the page that the applier uses.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context.Canvas
{
    public record CanvasRenderContext(
        Services.FileNaming.Models.IFile File,
        int FileIndex,
        int TotalFiles,
        int PageNumber,
        int NumPages);
}
