/*
 * Code-behind for a reactive control bound to PrintDefaultSettingsViewModel that loads its markup
 * and sets any emptied NumericUpDown back to zero when it loses focus.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using rallezo.ViewModels.Settings.Printer;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer
{
    public partial class PrintDefaultSettingsView : ReactiveUserControl<PrintDefaultSettingsViewModel>
    {
        public PrintDefaultSettingsView() => InitializeComponent();

        private void NumericUpDown_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only a null Value is replaced; any number already entered is kept, and senders that
            // aren't a NumericUpDown are ignored.
            if (sender is NumericUpDown nud && nud.Value == null)
                nud.Value = 0;
        }
    }
}
