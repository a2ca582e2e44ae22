/*
 * Shows the rectangle properties panel, loading its XAML-declared tabs and bindings at
 * construction over a ShapeCanvasObject view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using ReactiveUI.Avalonia;
using Avalonia.Markup.Xaml;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class RectanglePropertiesView : ReactiveUserControl<ShapeCanvasObject>
{
    public RectanglePropertiesView()
    {
        InitializeComponent();
    }
}
