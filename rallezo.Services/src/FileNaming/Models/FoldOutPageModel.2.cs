/*
 * Pairs a page's zero-based position in a file's page list with its fold-out type, as built by
 * FileModel.FoldOutPageModels for pages whose type is not None.
 */
using ReactiveUI;

namespace rallezo.Services.FileNaming.Models
{
    public class FoldOutPageModel
    {
        public FoldOutPageModel(int pageIndex, FoldOutPageType pageType)
        {
            PageIndex = pageIndex;
            PageType = pageType;
        }
        public int PageIndex { get; set; }
        public FoldOutPageType PageType { get; set; }
    }
}
