/*
 * A file staged for printing that carries its own queue of pages to render and its copy number,
 * with observable property changes.
 */
using System.Collections.Generic;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;

namespace rallezo.Services.Printing.Models
{
    public interface IStagedFile : IFile, IReactiveObject
    {
        Queue<RenderablePageModel> PagesToRender { get; set; }
        int CopyNumber                           { get; set; }
    }
}
