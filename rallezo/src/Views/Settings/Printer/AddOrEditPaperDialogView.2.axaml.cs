/*
 * Avalonia view for the paper add/edit dialog that sets an emptied numeric field to zero once it
 * loses focus.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using rallezo.ViewModels.Settings.Printer;
using ReactiveUI.Avalonia;


namespace rallezo.Views.Settings.Printer;


public partial class AddOrEditPaperDialogView : ReactiveUserControl<AddOrEditPaperDialogViewModel>
{

	public AddOrEditPaperDialogView()
	{
		InitializeComponent(true);
	}

	private void NumericUpDown_LostFocus(object? sender, RoutedEventArgs e)
	{
		if (sender is NumericUpDown numericUpDown)
		{
			// Clearing the box leaves Value null, and this handler replaces null with 0.
			if (!numericUpDown.Value.HasValue)
			{
				numericUpDown.Value = 0;
			}
		}
	}
}
