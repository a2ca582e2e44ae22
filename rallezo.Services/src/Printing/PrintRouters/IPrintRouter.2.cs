/*
 * Sends one staged file's pages to print queues; the override defaults to null.
 */
using rallezo.Models;
using rallezo.Services.Printing.Models;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintRouters
{
    public interface IPrintRouter
    {
        Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null);
    }
}
