/*
 * Loads the thumbnail strip's markup, then gives its named scroll viewer, page list and leading
 * buttons to a SpreadPageDrag along with a current-pages callback.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using rallezo.Converters;
using rallezo.Lang;
using rallezo.ViewModels.Pagination;
using ReactiveUI.Avalonia;
using Projektanker.Icons.Avalonia;

namespace rallezo.Views.Pagination;

/// <summary>
/// Strip of page thumbnails with leading insert buttons (blank cover, template, pdf, image);
/// the buttons are vertically centered. CompiledBindings throughout.
/// </summary>
public partial class BookletPagesView : ReactiveUserControl<BookletPagesViewModel>
{
    private readonly SpreadPageDrag _drag;

    public BookletPagesView()
    {
        // Must run first, because it assigns the named controls passed below.
        InitializeComponent();
        // The callback reads ViewModel on each call, so a replaced view model is picked up, and it
        // returns an empty array while none is set.
        _drag = new SpreadPageDrag(
            this,
            PagesScrollViewer,
            PagesItemControl,
            LeadingButtons,
            () => (IReadOnlyList<PageThumbnailViewModel>?)ViewModel?.Pages ?? System.Array.Empty<PageThumbnailViewModel>());
        PlaceholdersFirst.Follow(this);
    }
}
