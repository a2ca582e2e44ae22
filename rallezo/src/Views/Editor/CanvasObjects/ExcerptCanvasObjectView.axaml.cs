/*
 * Loads the view's markup, which binds an excerpt's drawing, handles, labels, colours, selection
 * and visibility to a movable cut control.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.Behaviors;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class ExcerptCanvasObjectView : ReactiveUserControl<ExcerptCanvasObject>
{
    public ExcerptCanvasObjectView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
