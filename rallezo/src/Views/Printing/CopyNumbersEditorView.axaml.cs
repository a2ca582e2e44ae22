/*
 * Maps two radio buttons to a copy-numbering style: each handler passes a fixed style to Choose,
 * which writes it to the view model only when the sender is a checked radio button.
 */
using rallezo.ViewModels.Printing;
using rallezo.Domain.Entities;
using Avalonia.Controls;

namespace rallezo.Views.Printing;

public partial class CopyNumbersEditorView : UserControl
{
    public CopyNumbersEditorView()
    {
        InitializeComponent();
    }

    private void OnDeskChecked(object sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Choose(sender, CopyNumberStyle.CopyNumberDesk);

    private void OnPartChecked(object sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Choose(sender, CopyNumberStyle.CopyNumberPart);

    private void Choose(object sender, CopyNumberStyle style)
    {
        // If DataContext is unset or another type, the choice is silently dropped.
        if (sender is RadioButton { IsChecked: true }
            && DataContext is CopyNumbersEditorViewModel vm)
        {
            vm.Style = style;
        }
    }
}
