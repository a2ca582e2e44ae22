/*
 * Reactive Avalonia control typed to MissingWorkDetailsViewModel, building its XAML layout when
 * constructed.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination;

public partial class MissingWorkDetailsView : ReactiveUserControl<rallezo.ViewModels.Pagination.MissingWorkDetailsViewModel>
{
    public MissingWorkDetailsView()
    {
        // Loads the markup-defined content; without this call the control shows nothing.
        InitializeComponent();
    }
}
