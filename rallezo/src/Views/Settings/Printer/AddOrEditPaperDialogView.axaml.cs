/*
 * Code-behind for the paper size dialog, whose markup routes the LostFocus event of all six width
 * and height NumericUpDown boxes to the handler below.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Printer;

namespace rallezo.Views.Settings.Printer;

public partial class AddOrEditPaperDialogView : ReactiveUserControl<AddOrEditPaperDialogViewModel>
{
    public AddOrEditPaperDialogView()
    {
        InitializeComponent();
    }

    private void NumericUpDown_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is NumericUpDown numericUpDown)
        {
            // A cleared box has a null Value, so it is set to zero and never stays empty.
            if (numericUpDown.Value == null)
            {
                numericUpDown.Value = 0.0m;
            }
        }
    }
}
