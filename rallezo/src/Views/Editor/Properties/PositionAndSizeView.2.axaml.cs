/*
 * Avalonia view for a rectangular canvas object, whose handler puts zero into any numeric field
 * left empty when it loses focus.
 */
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using Avalonia.Interactivity;

namespace rallezo.Views.Editor.Properties;

public partial class PositionAndSizeView : ReactiveUserControl<RectangularCanvasObject>
{
    public PositionAndSizeView()
    {
        InitializeComponent();
    }

    private void NumericUpDown_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Senders that are not a NumericUpDown are ignored.
        if (sender is NumericUpDown numericUpDown)
        {
            // A cleared NumericUpDown reports a null Value, so on leaving focus it is set to 0 and
            // the field never stays blank.
            if (numericUpDown.Value == null)
            {
                numericUpDown.Value = 0;
            }
        }
    }

}
