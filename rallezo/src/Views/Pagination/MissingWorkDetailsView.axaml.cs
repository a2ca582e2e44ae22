/*
 * Code-behind for the form; loading its markup ties each field's label and text box to the view
 * model's missing-detail flag.
 */
using rallezo.ViewModels.Pagination;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination;

public partial class MissingWorkDetailsView : ReactiveUserControl<MissingWorkDetailsViewModel>
{
    public MissingWorkDetailsView()
    {
        InitializeComponent();
    }
}
