/*
 * Code-behind that ties a reactive user control to BookletPagesViewModel and only loads its
 * markup.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

public partial class BookletPagesView : ReactiveUserControl<BookletPagesViewModel>
{
    public BookletPagesView()
    {
        // Builds the control's content from its markup before it is used.
        InitializeComponent();
    }
}
