/*
 * Forwards the drag-and-drop base behavior's before-drop and after-drop steps unchanged to the
 * object in Handler, so drag handling can be plugged in from XAML or code; with no Handler set,
 * both steps do nothing.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Xaml.Interactions.DragAndDrop;

namespace rallezo.Behaviors;

public class ContextDragBehavior : ContextDragBehaviorBase
{
    public static readonly StyledProperty<IDragHandler?> HandlerProperty =
        AvaloniaProperty.Register<ContextDragBehavior, IDragHandler?>(nameof(Handler));

    public IDragHandler? Handler
    {
        get => GetValue(HandlerProperty);
        set => SetValue(HandlerProperty, value);
    }

    protected override void OnBeforeDragDrop(object? sender, PointerEventArgs e, object? context)
    {
        Handler?.BeforeDragDrop(sender, e, context);
    }

    protected override void OnAfterDragDrop(object? sender, PointerEventArgs e, object? context)
    {
        Handler?.AfterDragDrop(sender, e, context);
    }
}
