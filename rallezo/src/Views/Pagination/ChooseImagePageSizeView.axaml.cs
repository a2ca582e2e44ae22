/*
 * Code-behind for a view whose two radio buttons set the view model's ImagePageSize.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

public partial class ChooseImagePageSizeView : ReactiveUserControl<ChooseImagePageSizeViewModel>
{
    public ChooseImagePageSizeView() : base()
    {
        // Builds the controls and bindings declared in the XAML.
        InitializeComponent();
    }
}
