/*
 * Adds a pointer-move callback, given the drop target's context, to Avalonia's drop handler
 * contract.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Xaml.Interactions.DragAndDrop;

namespace rallezo.Behaviors;

public interface IDropHandlerExtended : IDropHandler
{
    void PointerMoved(object sender, PointerEventArgs e, object targetContext);
}
