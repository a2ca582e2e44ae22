/*
 * Code-behind for the section players view: it loads its markup and binds to a SectionViewModel
 * taken from the app's service provider.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain;
using rallezo.Services;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Views.FileNaming;

public partial class SectionPlayersView : ReactiveUserControl<SectionViewModel>
{
    public SectionPlayersView()
    {
        InitializeComponent();
        DataContext = App.sp.GetRequiredService<SectionViewModel>();
    
    }

    private async void SectionPlayersView_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
    }
}
