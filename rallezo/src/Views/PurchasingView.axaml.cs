/*
 * Loads the matching XAML markup into a reactive control typed to the purchasing view model.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels;

namespace rallezo.Views;

public partial class PurchasingView : ReactiveUserControl<PurchasingViewModel>
{
    public PurchasingView()
    {
        InitializeComponent();
    }
}
