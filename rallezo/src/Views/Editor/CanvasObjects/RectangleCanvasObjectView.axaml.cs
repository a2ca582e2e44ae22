/*
 * Code-behind for the rectangle's markup, typed to RectangleCanvasObject; its bindings and move
 * behavior live in markup.
 */
using Avalonia.Controls;
using rallezo.Behaviors;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class RectangleCanvasObjectView : ReactiveUserControl<RectangleCanvasObject>
{
    public RectangleCanvasObjectView()
    {
        // Loads the compiled markup; bindings and the move behavior exist only after this call.
        this.InitializeComponent();
    }   
}
