/*
 * Loads the panel's markup and supplies the focus-loss handler that all its number boxes share,
 * which puts zero into any box left empty.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor;

namespace rallezo.Views.Editor.Properties;

public partial class PositionAndSizeView : ReactiveUserControl<RectangleSelectingCanvasObject>
{
    public PositionAndSizeView()
    {
        InitializeComponent();
    }
    
    private void NumericUpDown_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Boxes that still hold a number keep it unchanged.
        if(sender is NumericUpDown { Value:null } numericUpDown)
        {
            numericUpDown.Value = 0;
        }
    }
}
