/*
 * Adds file replacement and render queueing to FileModel for PDF files, with constructors that
 * only forward to the base ones. MoveTempFileToPath puts a temporary file in place of a target
 * file, and GetPagesToRender turns a list of page numbers into a queue of render entries for one
 * copy.
 */
using rallezo.Services.Printing.Models;
using System.Collections.Generic;
using System.IO;

namespace rallezo.Services.FileNaming.Models
{
    public class PDFFileModel : FileModel
    {
        public PDFFileModel() : base()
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
        /// File.Move with overwrite true replaces an existing target; the finally block runs
        /// whether the move succeeds or throws, so any leftover temp file is removed and the
        /// exception still reaches the caller.
        /// </summary>
        public void MoveTempFileToPath(string tempFileName, string fileName)
        {
            try
            {
                File.Move(tempFileName, fileName, true);
            }
            finally
            {

                // Delete temp file if access fails
                if (File.Exists(tempFileName))
                    File.Delete(tempFileName);
            }
        }

        /// <summary>
        /// Keeps the order of pageNumbers and tags each entry with the same copyNumber and the
        /// current NumCopies; for example, pages [1, 3] for copy 2 of 4 give entries (1, 2, 4) and
        /// (3, 2, 4), and an empty list gives an empty queue.
        /// </summary>
        public Queue<RenderablePageModel> GetPagesToRender(List<int> pageNumbers, int copyNumber)
        {
            Queue<RenderablePageModel> renderablePageIndices = new();

            foreach (int pageNumber in pageNumbers)
            {
                renderablePageIndices.Enqueue(new RenderablePageModel(pageNumber, copyNumber, NumCopies));
            }

            return renderablePageIndices;
        }
    }
}
