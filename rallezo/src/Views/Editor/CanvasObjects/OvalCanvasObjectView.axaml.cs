/*
 * Hosts an oval canvas object; its bindings, selection border and drag behavior are all declared
 * in the paired markup.
 */
using Avalonia;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class OvalCanvasObjectView : ReactiveUserControl<OvalCanvasObject>
{
    /// <summary>
    /// Initializes a new instance of <see cref="OvalCanvasObjectView"/>.
    /// </summary>
    public OvalCanvasObjectView()
    {
        // Must run first, because it loads the markup that creates the border, the ellipse and
        // their bindings.
        InitializeComponent();
    }
}
