/*
 * Single method, InitialisePages, applied to one IFile.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Pdf
{
    public interface IPdfInitialisationService
	{
        void InitialisePages(IFile fileModel);
    }
}
