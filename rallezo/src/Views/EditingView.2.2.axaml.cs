/*
 * Constructs a partial Avalonia user control bound to EditingViewModel, registering an activation
 * handler before loading its markup.
 */
using rallezo.ViewModels;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Validation.Extensions;
using Avalonia.Input;
using rallezo.Views.Commands;

namespace rallezo.Views;

public partial class EditingView : ReactiveUserControl<EditingViewModel>
{
    public EditingView()
    {
        this.WhenActivated(disposables =>
        {
        });
        
        // Builds the control tree declared in the matching AXAML file.
        InitializeComponent();
    }
}
