/*
 * Pairs a page model with its index in the file. The parameterless constructor leaves PageModel
 * null and the index at zero until the properties are set.
 */
namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// A <see cref="PageModel"/> together with the index of its page in the file.
/// </summary>
public class PageModelWithIndex
{
    public PageModelWithIndex()
    { }

    public PageModelWithIndex(PageModel pageModel, int pageIndex)
    {
        PageIndex = pageIndex;
        PageModel = pageModel;
    }

    public PageModel PageModel { get; set; }
    /// <summary>
    /// The index of the page in the file.
    /// </summary>
    public int PageIndex { get; set; }
}
