/*
 * Sets up the page thumbnail list: after the markup loads, a drag helper receives its named
 * controls and a source of pages.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using rallezo.ViewModels.Pagination;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination;

public partial class SinglePagesView : ReactiveUserControl<SinglePagesViewModel>
{
    private readonly ThumbnailPageDrag _drag;

    public SinglePagesView()
    {
        InitializeComponent();
        // The lambda reads ViewModel on every call, so a view model set later is seen; with none,
        // it gives an empty list.
        _drag = new ThumbnailPageDrag(this, PagesScrollViewer, PagesItemControl, LeadingButtons, () => (IReadOnlyList<PageThumbnailViewModel>?)ViewModel?.Pages ?? []);
        PlaceholdersFirst.Follow(this);
    }
}
