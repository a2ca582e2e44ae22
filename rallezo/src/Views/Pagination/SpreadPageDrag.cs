/*
 * For booklet spreads, finds where a held page would land and slides the other pages to preview
 * that order. Arrange maps each page index to its laid-out rectangle, asks GapFor for the
 * insertion slot, then moves each unmoved page from its own rectangle to the one at its position
 * in PreviewOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using rallezo.Controls;
using Page = rallezo.Controls.Page;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

/// <summary>
/// Drop targets, dragged page and preview movements for the single page booklet.
/// </summary>
public sealed class SpreadPageDrag : PageDrag
{
    private readonly ItemsControl _itemsControl;

    public SpreadPageDrag(
        Control view,
        ScrollViewer scrollViewer,
        ItemsControl itemsControl,
        Control? leadingButtons,
        Func<IReadOnlyList<PageThumbnailViewModel>> pages
    ) : base(view, scrollViewer, itemsControl, leadingButtons, pages)
    {
        _itemsControl = itemsControl;
    }

    protected override bool ShowsPreviews => false;

    protected override Panel ItemsPanel =>
        _itemsControl.ItemsPanelRoot
            ?? throw new InvalidOperationException("The spreads aren't shown yet.");

    protected override void Arrange(Point heldCentre)
    {
        // Pages sharing an index collapse to the first one's rectangle, so each index has exactly
        // one place.
        var allPages = AllPages().GroupBy(p => p.PageIndex).ToDictionary(g => g.Key, g => new Rect(LayoutPosition(g.First()),
            g.First().Bounds.Size));
        if (allPages.Count == 0)
            return;
            
        Gap = GapFor(heldCentre, allPages);
        var order = PreviewOrder();
        for (int at = 0; at < order.Count; at++)
        {
            var id = order[at];
            if (Moved.Contains(id)
                || !allPages.TryGetValue(at, out var here)
                || !allPages.TryGetValue(id, out var there))
                continue;

            if (PageAt(id) is { } page)
                Slide(page, here.Center - there.Center);
        }
    }

    private int GapFor(Point centre, Dictionary<int, Rect> places)
    {
        // A rectangle containing the centre wins, then the nearest by centre distance. If that
        // slot is past the order or holds a moved page, the current gap is kept.
        var (at, here) = places.OrderBy(p => p.Value.Contains(centre) ? 0 : 1).ThenBy(p => Distance(p.Value.Center, centre))
            .First();
        var order = PreviewOrder();
        if (at >= order.Count || Moved.Contains(order[at]))
            return Gap;

        var slot = order.Where(i => !Moved.Contains(i)).ToList().IndexOf(order[at]);
        // The slot counts only unmoved pages: left of the target's centre inserts before it,
        // otherwise after. For example, with settled order 0, 2, 3 and the cursor right of page
        // 2's centre, the slot is 1 + 1 = 2.
        return centre.X < here.Center.X ? slot : slot + 1;
    }

    private static double Distance(Point a, Point b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
}
