using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using System.Threading.Tasks;

namespace rallezo.Services.Pdf
{
    /// <summary>
    /// Runs PDF requests through a pool of workers.
    /// </summary>
    public interface IPdfWorkerPoolService
	{
		//Queue a PDF request to be run
		Task<PDFResponse> QueueRequestAsync(PDFRequest request);

		//Raised once when no worker is left and none can be started
		event EventHandler? GaveUp;

		bool HasGivenUp { get; }
	}
}
