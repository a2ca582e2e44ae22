/*
 * Code-behind for the part-numbers properties panel, which hooks the editable font-size box so
 * that typed text, once submitted, is parsed and written to the bound object's font size.
 */
#nullable enable
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.Properties;

public partial class PartNumbersPropertiesView : ReactiveUserControl<PartNumbersCanvasObject>
{
    public PartNumbersPropertiesView()
    {
        InitializeComponent(true);
        FontSize.TextSubmitted += FontSize_TextSubmitted;
    }

    public void FontSize_TextSubmitted(object sender, FAComboBoxTextSubmittedEventArgs e)
    {
        // A non-integer entry such as "12.5" fails the parse, so the size is left unchanged.
        if (DataContext is TextCanvasObject textObject && int.TryParse(e.Text, out var size))
        {
            textObject.FontSize = size;
        }
    }
}
