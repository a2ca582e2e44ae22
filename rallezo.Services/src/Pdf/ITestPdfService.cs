/*
 * Builds a test print PDF for a print type and returns a string; cancellable.
 */
using rallezo.Models;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.Pdf
{
    public interface ITestPdfService
	{
        Task<string> CreateTestPrintPdfAsync(PrintTypeModel printTypeModel, CancellationToken cancellationToken = default);
	}
}
