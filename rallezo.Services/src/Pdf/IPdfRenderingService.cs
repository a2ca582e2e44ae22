using rallezo.Services.FileNaming.Models;
using System.IO;
using System.Threading.Tasks;

namespace rallezo.Services.Pdf
{
    public interface IPdfRenderingService
	{
		/// <summary>
		/// Returns null when no page could be rendered. With offloadProcessing the rendering
		/// presumably runs away from the caller's thread.
		/// </summary>
		Task<Stream?> GetRenderedPage(IFile fileModel, int? pageIndex, double scale = 1, bool offloadProcessing = true, IReadOnlyCollection<Guid>? hiddenObjectIds = null);

		/// <summary>
		/// Makes the next render read its settings again.
		/// </summary>
		void ForgetSettings();
	}
}
