/*
 * Code-behind for the file editing screen: the constructor gives the view a new EditingViewModel,
 * and when a row's details panel opens, a refresh for that row's button is queued on the UI
 * thread.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;

using ReactiveUI;
using ReactiveUI.Avalonia;

using rallezo.ViewModels;


namespace rallezo.Views
{
    public partial class EditingView : ReactiveUserControl<EditingViewModel>
    {
        public EditingView()
        {
            // On each activation the current ViewModel is written back as DataContext, so both
            // refer to one instance.
            this.WhenActivated(disposables =>
            {
                this.DataContext = this.ViewModel;
            });
            InitializeComponent();
            DataContext = new EditingViewModel();
        }

        /// <summary>
        /// The focus handlers only write debug output.
        /// </summary>
        private void ListBoxField_GotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"Control {sender} got focus.");
        }

        private void ListBoxField_LostFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"Control {sender} lost focus.");
        }

        private void OnFileDetailsOpening(object? sender, System.EventArgs e)
        {
            if (sender is Button fileDetailsButton)
            {
                // Defer refresh until UI has rendered
                var vm = DataContext as EditingViewModel ?? ViewModel;
                // Posting at Loaded priority runs the refresh after the opening panel has been
                // laid out, not inside the opening event.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => vm?.RefreshFileDetailsForItemBindings(fileDetailsButton),
                    Avalonia.Threading.DispatcherPriority.Loaded);
            }
        }

        private void OnFileDetailsClosed(object? sender, System.EventArgs e)
        {
        }

    }


}
