/*
 * Code-behind for a ReactiveUI view typed to ExcerptCanvasObject, which only loads its paired
 * markup when constructed.
 */
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.Properties;

public partial class ExcerptPropertiesView : ReactiveUserControl<ExcerptCanvasObject>
{
    public ExcerptPropertiesView()
    {
        // Builds the tab control and the markers view declared in the paired markup.
        InitializeComponent();
    }
}
