/*
 * A plain holder pairing a page's index with its place in a printed fold out; both values can be
 * changed after construction.
 */
namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// A page that is part of a fold out when a part is printed.
/// </summary>
public class FoldOutPageModel
{
    public FoldOutPageModel(int pageIndex, FoldOutPageType pageType)
    {
        PageIndex = pageIndex;
        PageType = pageType;
    }

    public int PageIndex { get; set; }

    public FoldOutPageType PageType { get; set; }
};
