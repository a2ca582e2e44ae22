/*
 * Reactive user control for the editing screen, typed to EditingViewModel, whose layout comes from
 * its XAML markup.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.ViewModels;

namespace rallezo.Views
{
    public partial class EditingView : ReactiveUserControl<EditingViewModel>
    {
        public EditingView()
        {
            // The empty activation block still registers the view for ReactiveUI activation
            // alongside its view model.
            this.WhenActivated(disposables => { });

            // Builds the controls declared in this class's XAML.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
