/*
 * The drop side of ContextDragBehaviorBase. It lets the attached control accept drops and hands
 * each drag event on with two contexts: the source context, looked up in DragDropContextStore by
 * the key the drag carries under ContextDataTransferFormat, and the target context, which is
 * Context or, when that is unset, the control's DataContext. A drag from outside the app carries
 * no key, so its source context is null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace rallezo.Behaviors;

public abstract class ContextDropBehaviorBase : StyledElementBehavior<Control>
{
    /// <summary>
    /// The format the key of a dragged context travels under.
    /// </summary>
    public static readonly DataFormat<string> ContextDataTransferFormat =
        DataFormat.CreateStringApplicationFormat("rallezo-drag-context");

    public static readonly StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<ContextDropBehaviorBase, object?>(nameof(Context));

    /// <summary>
    /// The target context passed to the callbacks; the control's DataContext when unset.
    /// </summary>
    public object? Context
    {
        get => GetValue(ContextProperty);
        set => SetValue(ContextProperty, value);
    }

    protected override void OnAttachedToVisualTree()
    {
        if (AssociatedObject is null) return;

        DragDrop.SetAllowDrop(AssociatedObject, true);
        AssociatedObject.AddHandler(DragDrop.DragEnterEvent, DragEnter);
        AssociatedObject.AddHandler(DragDrop.DragLeaveEvent, DragLeave);
        AssociatedObject.AddHandler(DragDrop.DragOverEvent, DragOver);
        AssociatedObject.AddHandler(DragDrop.DropEvent, Drop);
    }

    protected override void OnDetachedFromVisualTree()
    {
        if (AssociatedObject is null) return;

        DragDrop.SetAllowDrop(AssociatedObject, false);
        AssociatedObject.RemoveHandler(DragDrop.DragEnterEvent, DragEnter);
        AssociatedObject.RemoveHandler(DragDrop.DragLeaveEvent, DragLeave);
        AssociatedObject.RemoveHandler(DragDrop.DragOverEvent, DragOver);
        AssociatedObject.RemoveHandler(DragDrop.DropEvent, Drop);
    }

    private object? SourceContext(DragEventArgs e) =>
        DragDropContextStore.Get(e.DataTransfer.TryGetValue(ContextDataTransferFormat));

    private object? TargetContext => Context ?? AssociatedObject?.DataContext;

    private void DragEnter(object? sender, DragEventArgs e) => OnEnter(sender, e, SourceContext(e), TargetContext);

    private void DragLeave(object? sender, DragEventArgs e) => OnLeave(sender, e);

    private void DragOver(object? sender, DragEventArgs e) => OnOver(sender, e, SourceContext(e), TargetContext);

    private void Drop(object? sender, DragEventArgs e) => OnDrop(sender, e, SourceContext(e), TargetContext);

    protected abstract void OnEnter(object? sender, DragEventArgs e, object? sourceContext, object? targetContext);

    protected abstract void OnLeave(object? sender, RoutedEventArgs e);

    protected abstract void OnOver(object? sender, DragEventArgs e, object? sourceContext, object? targetContext);

    protected abstract void OnDrop(object? sender, DragEventArgs e, object? sourceContext, object? targetContext);
}
