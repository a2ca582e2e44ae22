/*
 * Routes a staged file's pages to print queues asynchronously, with an optional print type
 * override, and has a StartRun call.
 */
using System.Threading.Tasks;
using rallezo.Models;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Printing.PrintRouters;

public interface IPrintRouter
{
    Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride = null);
    void StartRun();
}
