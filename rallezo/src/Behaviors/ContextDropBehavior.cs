/*
 * Forwards drop-target callbacks from ContextDropBehaviorBase to a bindable IDropHandler. Enter,
 * over and drop receive the drag event with the source and target context objects, while leave
 * receives only the routed event. Each override passes its arguments on unchanged and ignores
 * whatever the handler yields, so any effect of a drop comes from what the handler does with the
 * event and the contexts. When Handler is null, every callback does nothing.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactions.DragAndDrop;
using Avalonia.Xaml.Interactivity;

namespace rallezo.Behaviors;

/// <summary>
/// Represents a behavior that enables context-aware drag-and-drop operations on a target control.
/// </summary>
/// <remarks>Attach this behavior to a control to handle drag-and-drop events using an object that implements
/// the <see cref="IDropHandler"/> interface. This allows customization of drag-over, drop, and leave actions for the
/// associated control.</remarks>
public class ContextDropBehavior : ContextDropBehaviorBase
{
    #region Dependency Properties

    /// <summary>
    /// Identifies the HandlerProperty dependency property, which specifies the drag-and-drop handler used by the context
    /// drop behavior.
    /// </summary>
    /// <remarks>Use this property to assign or retrieve the handler responsible for processing drag-and-drop
    /// actions within a context drop scenario. Setting this property allows customization of how drop operations are
    /// handled in the associated UI component.</remarks>
    public static readonly StyledProperty<IDropHandler?> HandlerProperty =
        AvaloniaProperty.Register<ContextDropBehavior, IDropHandler?>(nameof(Handler), null);

    /// <summary>
    /// Gets or sets the drop handler to be used for processing drag-and-drop events in this context.
    /// </summary>
    /// <remarks>Set this property to customize how drag-and-drop operations are handled. Assigning a null
    /// value disables drop handling for this context.</remarks>
    public IDropHandler? Handler
    {
        // Read each time a callback runs, so replacing or rebinding Handler takes effect from the
        // next drag event.
        get => GetValue(HandlerProperty);
        set => SetValue(HandlerProperty, value);
    }
    #endregion

    /// <summary>
    /// Occurs when a dragged item enters the drop target area.
    /// </summary>
    /// <param name="sender">The source control that initiated the drag-and-drop operation.</param>
    /// <param name="e">An object containing the data and state associated with the drag event.</param>
    /// <param name="sourceContext">The context or data object from the originating drag source.</param>
    /// <param name="targetContext">The context or data object for the current drop target.</param>
    protected override void OnEnter(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        // Passes both contexts, so the handler can judge the dragged item against the target as
        // soon as it arrives.
        Handler?.Enter(sender, e, sourceContext, targetContext);
    }

    /// <summary>
    /// Handles the drag leave event when a dragged item exits the drop target area.
    /// </summary>
    /// <param name="sender">The source object that raised the drag leave event, typically the drop target control.</param>
    /// <param name="e">Event data providing additional information about the drag leave operation.</param>
    protected override void OnLeave(object? sender, RoutedEventArgs e)
    {
        // Leave carries no contexts, so a handler that needs them must keep what it saw in Enter
        // or Over.
        Handler?.Leave(sender, e);
    }

    /// <summary>
    /// Invoked when a dragged item is moved over a registered drop target.
    /// </summary>
    /// <param name="sender">The source of the drag event, typically the control that initiated the drag operation.</param>
    /// <param name="e">A DragEventArgs instance containing data about the drag event, such as the data being dragged.</param>
    /// <param name="sourceContext">The context object from the drag source, representing the data or state being dragged.</param>
    /// <param name="targetContext">The context object for the current drop target, representing the data or state at the drop location.</param>
    protected override void OnOver(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        // Runs repeatedly while the pointer moves over the target, so any work the handler does
        // here is repeated on each move.
        Handler?.Over(sender, e, sourceContext, targetContext);
    }

    /// <summary>
    /// Handles the drop operation when dragged data is released over the target control.
    /// </summary>
    /// <param name="sender">The source control where the drag operation originated.</param>
    /// <param name="e">An object containing the data and state associated with the drag-and-drop operation.</param>
    /// <param name="sourceContext">The context object from the drag source, representing the data being dragged.</param>
    /// <param name="targetContext">The context object for the target control, representing the drop destination.</param>
    protected override void OnDrop(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        // Runs once when the item is released over the target; the outcome of the drop is whatever
        // the handler does with these arguments.
        Handler?.Drop(sender, e, sourceContext, targetContext);
    }
}
