/*
 * Passes the before-drag and after-drag callbacks from ContextDragBehaviorBase to a bindable
 * IDragHandler, together with the sender, the press event and the drag context.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Xaml.Interactions.DragAndDrop;

namespace rallezo.Behaviors;

/// <summary>
/// Represents a behavior that enables context-aware drag operations.
/// </summary>
/// <remarks>Drag events are delegated to the associated drag handler, when one is set.</remarks>
public class ContextDragBehavior : ContextDragBehaviorBase
{
    #region Dependency Properties

    /// <summary>
    /// Defines the Handler dependency property, which specifies the drag handler responsible for processing drag
    /// operations.
    /// </summary>
    public static readonly StyledProperty<IDragHandler?> HandlerProperty =
        AvaloniaProperty.Register<ContextDragBehavior, IDragHandler?>(nameof(Handler), null);

    /// <summary>
    /// Gets or sets the drag handler to use for processing drag operations.
    /// </summary>
    public IDragHandler? Handler
    {
        // Handler is a styled property, so it can be bound or set from a style.
        get => GetValue(HandlerProperty);
        set => SetValue(HandlerProperty, value);
    }
    #endregion

    protected override void OnBeforeDragDrop(object? sender, PointerEventArgs e, object? context)
    {
        // With no Handler set the drag still runs; only the callbacks are skipped.
        Handler?.BeforeDragDrop(sender, e, context);
    }

    protected override void OnAfterDragDrop(object? sender, PointerEventArgs e, object? context)
    {
        Handler?.AfterDragDrop(sender, e, context);
    }
}
