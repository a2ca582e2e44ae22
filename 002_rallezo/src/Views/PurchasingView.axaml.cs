/*
 * Loads the matching XAML markup into a reactive control typed to the purchasing view model.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels;

namespace rallezo.Views;

public class PurchasingView : ReactiveUserControl<PurchasingViewModel>
{
    public PurchasingView()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Passing false skips loading, leaving the control without content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
