/*
 * An IFile staged for printing, with a page render queue and a copy number.
 */
using rallezo.Services.FileNaming.Models;
using System.Collections.Generic;

namespace rallezo.Services.Printing.Models
{
    public interface IStagedFile : IFile
	{
        Queue<RenderablePageModel> PagesToRender { get; set; }
        int CopyNumber { get; set; }
    }
}
