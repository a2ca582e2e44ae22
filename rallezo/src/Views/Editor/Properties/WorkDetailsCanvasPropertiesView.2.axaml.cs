/*
 * Code-behind for a properties panel that applies a font size typed into a FluentAvalonia combo
 * box to the bound text canvas object.
 */
using ReactiveUI.Avalonia;
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class WorkDetailsCanvasPropertiesView : ReactiveUserControl<WorkDetailsCanvasObject>
{
    public WorkDetailsCanvasPropertiesView()
    {
        InitializeComponent();
        // Subscribed after InitializeComponent, which loads the markup that creates the named
        // FontSize control.
        FontSize.TextSubmitted += this.FontSize_TextSubmitted;
    }

    public void FontSize_TextSubmitted(object? sender, FAComboBoxTextSubmittedEventArgs e)
    {
        // Text that is not a whole number, such as "12.5" or "large", fails int.TryParse and
        // leaves the current size unchanged.
        if (DataContext is TextCanvasObject obj && int.TryParse(e.Text, out var intValue))
        {
            obj.FontSize = intValue;
        }
    }
}
