/*
 * Code-behind for the section table: it loads the markup and puts zero back into any section
 * number field that loses focus while empty.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Section;

public partial class SectionSettingsView : ReactiveUserControl<SectionSettingsViewModel>
{
    public SectionSettingsView()
    {
        InitializeComponent();
    }
    
    private void ListBoxField_LostFocus(object sender, RoutedEventArgs e)
    {
        // Zero matches the field's Minimum in the markup.
        if (sender is NumericUpDown numericUpDown && numericUpDown.Value.HasValue == false)
        {
            numericUpDown.Value = 0;
        }
    }
}
