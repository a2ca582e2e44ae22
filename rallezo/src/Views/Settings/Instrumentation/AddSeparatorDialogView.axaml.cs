/*
 * Code-behind for the separator dialog, typed to AddSeparatorDialogViewModel through
 * ReactiveUserControl.
 */
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrumentation;

public partial class AddSeparatorDialogView : ReactiveUserControl<AddSeparatorDialogViewModel>
{
    public AddSeparatorDialogView()
    {
        // Builds the markup's text field, bound to the view model's Name.
        InitializeComponent();
    }
}
