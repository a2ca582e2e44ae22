/*
 * Code-behind for a view typed to SectionSettingsViewModel: it loads its markup, and when a
 * NumericUpDown loses focus with an empty value, it sets that value to 0.
 */
using rallezo.Controls;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI.Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using NLog;

namespace rallezo.Views.Settings.Section;

public partial class SectionSettingsView : ReactiveUserControl<SectionSettingsViewModel>
{
    public SectionSettingsView()
    {
        InitializeComponent();
    }

    private void ListBoxField_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Senders that are not NumericUpDown controls are ignored.
        if (sender is NumericUpDown numeric)
        {
            // Clearing the field leaves Value null; this turns it back into 0.
            if (!numeric.Value.HasValue) numeric.Value = 0;
        }
    }
}
