/*
 * Copies an integer typed into the font-size combo box onto the bound text object's font size,
 * ignoring other input.
 */
using Avalonia.Controls;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.Properties;

public partial class TextPropertiesView : ReactiveUserControl<TextCanvasObject>
{
    public TextPropertiesView()
    {
        InitializeComponent();
        // Subscribing after InitializeComponent matters, since that call creates the FontSize
        // control.
        FontSize.TextSubmitted += FontSize_TextSubmitted;
    }

    public void FontSize_TextSubmitted(object? sender, FAComboBoxTextSubmittedEventArgs e)
    {
        if (DataContext is TextCanvasObject canvasObject)
        {
            // Text such as "12.5" or "abc" fails to parse and leaves the font size unchanged.
            if (int.TryParse(e.Text, out int fontSize))
            {
                canvasObject.FontSize = fontSize;
            }
        }
    }
}
