/*
 * Drives page reordering in a wrapping thumbnail gallery built on an ItemsRepeater. Arrange sizes
 * each slot and lays the pages out twice with the same left-aligned row wrapping, once in their
 * current order and once in preview order. It then slides each realised, unmoved element by the
 * difference. GapFor reads the cursor against that same preview layout, so the chosen slot matches
 * what is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using rallezo.Controls;
using Page = rallezo.Controls.Page;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

/// <summary>
/// Reorders pages in a <see cref="SinglePagesView"/>: the drag itself and
/// the arranging around it.
/// </summary>
public sealed class ThumbnailPageDrag : PageDrag
{
    /// <summary>The thumbnails' own spacing, around each one.</summary>
    private const double ItemMargin = 8;

    private readonly ItemsRepeater _repeater;

    /// <summary>
    /// The thumbnails' height from the resources, or a rough guess while
    /// none is set.
    /// </summary>
    private static double PageHeight =>
        Application.Current?.TryGetResource("PageThumbnailHeight", null, out var h) == true && h is double d
            ? d
            : 200;

    public ThumbnailPageDrag(
        Control view,
        ScrollViewer scrollViewer,
        ItemsRepeater repeater,
        Control? leadingButtons,
        Func<IReadOnlyList<PageThumbnailViewModel>> pages
    ) : base(view, scrollViewer, repeater, leadingButtons, pages)
    {
        _repeater = repeater;
        repeater.ElementClearing += (_, e) => Release(e.Element);
    }

    protected override Panel ItemsPanel => _repeater;

    /// <summary>
    /// Off screen pages are not materialised at all, and give none.
    /// </summary>
    protected override Page? PageAt(int pageIndex)
    {
        var element = _repeater.TryGetElement(pageIndex);
        return element is null ? null : element.GetVisualDescendants().OfType<Page>().FirstOrDefault();
    }

    protected override void Arrange(Point heldCentre)
    {
        // Every slot is exactly what its thumbnail needs, in one size.
        // Equal sizing let the gallery pad each thumbnail's row as far
        // as the widest one had to reach, which showed up as a gap big
        // enough to hold a page between one orientation and the next.
        var pages = Pages;
        var widths = SlotWidths(pages);
        var from = Layout(Enumerable.Range(0, pages.Count).ToList(), widths);
        // The preview layout is taken only after Gap is updated for this cursor position.
        Gap = GapFor(heldCentre, widths);
        var to = Layout(PreviewOrder(), widths);

        for (var i = 0; i < pages.Count; i++)
        {
            if (Moved.Contains(i))
                continue;
            if (_repeater.TryGetElement(i) is not { } element)
                continue;
            // Both positions use the same widths and row height, so the offset is only the change
            // of slot.
            Slide(element, to[i] - from[i]);
        }
    }

    /// <summary>
    /// The slot under the cursor. Slots that are shifted and the gap's own
    /// are simply gone, so clicking lower in the gallery lands on the page
    /// that's there rather than where the page dragged through.
    /// </summary>
    private int GapFor(Point centre, double[] widths)
    {
        var order = PreviewOrder();
        var places = Layout(order, widths);
        var settled = order.Where(i => !Moved.Contains(i)).ToList();
        if (settled.Count == 0)
            return 0;

        var row = SlotHeight();
        // Above the first settled row the gap goes to the front. Below the bottom of the last row
        // it goes after every settled page.
        if (centre.Y < places[settled[0]].Y)
            return 0;
        if (centre.Y > settled.Max(i => places[i].Y) + row)
            return settled.Count;

        // A whole row counts, including the blank at its end: left-aligned
        // rows stop short of the gallery's edge, and a cursor out in that
        // space still meant to land on it. Between rows the band holds no
        // cursor at all, so nothing is claimed there.
        var within = settled
            .Select((page, slot) => (page, slot))
            .Where(x => centre.Y >= places[x.page].Y && centre.Y < places[x.page].Y + row)
            .ToList();

        // Between rows a target is a page, and a page never stands in the
        // row above the one the preview will put it in.
        if (within.Count == 0)
            return Gap;

        // The first page in the cursor's row whose horizontal midpoint lies right of the cursor
        // takes the gap. For example, a page at x 0 with width 150 claims any cursor left of 75.
        foreach (var (page, slot) in within)
        {
            if (centre.X < places[page].X + widths[page] / 2)
                return slot;
        }

        return within[^1].slot + 1;
    }

    private Point[] Layout(List<int> order, double[] widths)
    {
        var available = _repeater.Bounds.Width;
        var row = SlotHeight();
        var places = new Point[widths.Length];
        double x = 0, y = 0;
        foreach (var page in order)
        {
            // A page wraps only when it would overrun the width and isn't first in its row, so an
            // overwide page still gets a row of its own. For example, with 500 available and
            // widths of 200, the third page would reach 600, so it starts the next row at x 0.
            if (x > 0 && x + widths[page] > available)
            {
                x = 0;
                y += row;
            }
            places[page] = new Point(x, y);
            x += widths[page];
        }
        return places;
    }

    private double SlotHeight()
    {
        // Uses the first visible, measured child's height plus a margin above and below. With none
        // measured, it falls back to the resource height plus 24, padded the same way.
        foreach (var child in _repeater.Children)
        {
            if (child.IsVisible && child.Bounds.Height > 0)
                return child.Bounds.Height + 2 * ItemMargin;
        }
        return PageHeight + 24 + 2 * ItemMargin;
    }

    private double[] SlotWidths(IReadOnlyList<PageThumbnailViewModel> pages)
    {
        // The width beside the thumbnail is read from the first realised, measured element and
        // assumed equal for every page. The value 56 stands until such an element exists.
        double buttons = 56;
        for (var i = 0; i < pages.Count; i++)
        {
            if (_repeater.TryGetElement(i) is { } element && element.Bounds.Width > 0)
            {
                buttons = element.Bounds.Width - ThumbnailWidth(pages[i]);
                break;
            }
        }
        return pages.Select(p => ThumbnailWidth(p) + buttons + 2 * ItemMargin).ToArray();
    }

    /// <summary>
    /// Scales the page's aspect ratio to the thumbnail height. For example, a 210 by 297 page at
    /// height 200 is about 141 wide.
    /// </summary>
    internal static double ThumbnailWidth(PageThumbnailViewModel p) =>
        p.PageModel.Height > 0
            ? PageHeight * p.PageModel.Width / p.PageModel.Height
            : PageHeight * 0.7;
}
