/*
 * A mutable holder that pairs a PageModel with a page index; neither value is checked against any
 * page list.
 */
namespace rallezo.Services.FileNaming.Models
{
    public class PageModelWithIndex
    {
        /// <summary>
        /// Leaves PageModel null and PageIndex 0 until they are set.
        /// </summary>
        public PageModelWithIndex()
        {
        }

        public PageModelWithIndex(PageModel pageModel, int pageIndex)
        {
            PageIndex = pageIndex;
            PageModel = pageModel;
                                    
        }

        public PageModel PageModel { get; set; }
        public int PageIndex { get; set; }
    }
}
