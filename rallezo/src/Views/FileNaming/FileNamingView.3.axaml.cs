/*
 * Code-behind for the file-naming screen: it takes its view model from the app's service provider,
 * then copies the player count and the arrow-key doubling steps into that view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Services;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Views.FileNaming;

public partial class FileNamingView : ReactiveUserControl<FileNamingViewModel>
{
    public FileNamingView()
    {
        InitializeComponent();
        // ReactiveUserControl keeps ViewModel in step with DataContext, and the handlers below
        // depend on that through ViewModel!.
        DataContext = App.sp.GetRequiredService<FileNamingViewModel>();
    }
    
    public void NumberOfPlayersInSection_LostFocus(object sender, Avalonia.Input.FocusChangedEventArgs e)
    {

        // This converts the value to text and back. A null value falls back to "0.00", so an empty
        // box becomes 0.
        NumberOfPlayersInSection.Value = (decimal)double.Parse(NumberOfPlayersInSection.Value?.ToString() ?? "0.00");

    }

    public void NumberOfPlayersInSection_ValueChanged(object sender, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
    {
        // A cleared box gives null, so the view model keeps its last count until a number is
        // entered.
        if (NumberOfPlayersInSection.Value.HasValue)
        {
            ViewModel!.NumberOfPlayersInSection = NumberOfPlayersInSection.Value.Value;
        }
    }

    /// <summary>
    /// Up adds one and Down takes one away. No bounds are checked here, and other keys do nothing.
    /// </summary>
    public void InstrumentDoublings_KeyUp(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Down)
        {
            ViewModel!.InstrumentDoublings--;
        }
        else if (e.Key == Avalonia.Input.Key.Up)
        {
            ViewModel!.InstrumentDoublings++;
        }
    }

}
