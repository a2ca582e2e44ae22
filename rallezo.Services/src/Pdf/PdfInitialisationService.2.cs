/*
 * Fills a file's page models. For a .pdf file it opens the document with PdfiumLight and adds one
 * page model per page, carrying that page's width and height; any other file is handed to its own
 * InitialisePages.
 */
using rallezo.Services.FileNaming.Models;
using PdfiumLight;

namespace rallezo.Services.Pdf
{
    public class PdfInitialisationService : IPdfInitialisationService
    {
        public void InitialisePages(IFile fileModel)
        {
            // The extension match ignores case, so a file ending in .PDF also takes the
            // PdfiumLight path.
            if (fileModel.FileExtension.ToLower().Equals(".pdf"))
            {
                using (PdfDocument document = new PdfDocument(fileModel.FullFileName))
                {
                    var totalPages = document.PageCount();
                    for (int pageNumber = 0; pageNumber < totalPages; pageNumber++)
                    {
                        var size = document.GetPageSize(pageNumber);
                        PageModel pageModel = new PageModel()
                        {
                            Width = size.Width,
                            Height = size.Height
                        };
                        fileModel.PageModels.Add(pageModel);
                    }
                }

            }
            else
            {
                fileModel.InitialisePages();
            }
        }
    }
}
