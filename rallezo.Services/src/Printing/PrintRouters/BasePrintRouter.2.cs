using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Exceptions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Models;


namespace rallezo.Services.Printing.PrintRouters
{
    /// <summary>
    /// Routers override RoutePagesToPrintQueuesAsync; the base version throws.
    /// </summary>
    public class BasePrintRouter : IPrintRouter
    {
        public virtual Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null)
        {
            throw new NotImplementedServiceException();
        }


        /// <summary>
        /// Ensures theat foldouts are each a member of the pagesToPrint that's passed in.
        /// </summary>
        /// <param name="pagesToRender">The pages in the queue.</param>
        /// <param name="foldouts">The foldouts to seek.</param>
        public bool FoldoutsOK(Queue<RenderablePageModel> pagesToRender, List<int> foldouts)
        {
            // Returns true for an empty foldout list. Each foldout rescans the queue, so the cost
            // is foldouts × pages.
            foreach (int foldoutPage in foldouts)
            {
                if (!pagesToRender.Select(x => x.PageNumber).Contains(foldoutPage))
                    return false;
            }

            return true;
        }
    }
}
