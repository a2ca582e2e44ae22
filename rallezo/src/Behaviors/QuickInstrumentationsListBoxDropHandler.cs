/*
 * Lets the user reorder the quick instrumentation list by dragging its items inside a ListBox.
 * BeforeDragDrop records the pressed ListBoxItem, the start point and the list's named vertical
 * scroll viewer. Each Over then validates the drag, slides the dragged item and its neighbours
 * with TranslateTransforms, works out a target index, and scrolls when the pointer is near an
 * edge. Execute moves the view model within the target controller's QuickInstrumentations
 * collection and renumbers DisplayIndex. AfterDragDrop removes the transforms, selects the target
 * index and resets the state that the fields carry between these calls.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Section;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;

namespace rallezo.Behaviors;

public class QuickInstrumentationsListBoxDropHandler : DropHandlerBase, IDragHandler
{
    /// <summary>
    /// Half-width, in pixels, of the band around the scroll viewer's top and bottom edges in which
    /// AutoScroll steps the view.
    /// </summary>
    private int _tolerance = 20;
    private bool _enableDrag;
    private Point? _start;
    /// <summary>
    /// Index where the dragged item would land, as last computed by Moved; Moved and Released reset
    /// it to -1, and Moved leaves it at -1 when no neighbour is crossed.
    /// </summary>
    private int _targetIndex;

    // source inofrmation
    private ListBox? _listBox;
    /// <summary>
    /// The ListBoxItem under the pointer when the drag started; Validate refuses any drag while it
    /// is null.
    /// </summary>
    private ListBoxItem? _draggedContainer;

    // autoscroll
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Scroll offset when the drag started, kept so Moved can add the distance scrolled since then
    /// to the pointer's travel.
    /// </summary>
    private double? _initialOffsetY;
    /// <summary>
    /// Offset as this handler tracks it, changed only by AutoScroll's own steps rather than read
    /// back from the viewer.
    /// </summary>
    private double? _offsetY;
    private double? _maxOffsetY;

    /// <summary>
    /// Entry point when a drag begins on a control; any sender that is not a Control is ignored.
    /// </summary>
    public void BeforeDragDrop(object? sender, PointerEventArgs e, object? context)
    {
        if (sender is not Control control)
        {
            return;
        }

        Started(control, e);
    }

    public void AfterDragDrop(object? sender, PointerEventArgs e, object? context)
    {
        Released();
    }

    /// <summary>
    /// Shared check behind Over and Execute. The target must be the instrumentation settings view
    /// model, the pointer must be over a control in the list, the source must be a T found in
    /// QuickInstrumentations, and Started must have recorded a container. Only a pure Move is
    /// accepted. With bExecute the item is moved to _targetIndex, or to its own index when Moved
    /// found no target, and every item is then renumbered.
    /// </summary>
    private bool Validate<T>(
        ListBox listBox, 
        DragEventArgs e, 
        object? sourceContext, 
        object? targetContext,
        bool bExecute) where T : QuickInstrumentationViewModel
    {
        if (targetContext is not InstrumentationSettingsViewModel iController
            || listBox.GetVisualAt(e.GetPosition(listBox)) is not Control)
        {
            return false;
        }

        if (sourceContext is not T
            || e.Source is not Control)
        {
            return false;
        }

        // The cast cannot fail here because the check above already required a T.
        int sourceIndex = iController.QuickInstrumentations.IndexOf(((T)sourceContext));
        if (sourceIndex < 0)
        {
            return false;
        }

        // dragging outside ListBox [not supported]
        if (_draggedContainer is null)
        {
            return false;
        }

        // Set on the first valid Over, so Moved does nothing and Released changes no selection for
        // a drag that never got this far.
        _enableDrag = true;

        if (e.DragEffects == DragDropEffects.Move)
        {
            if (bExecute && _targetIndex >= 0)
            {
                MoveItem(iController.QuickInstrumentations, sourceIndex, _targetIndex);
                SetDisplayOrder(iController.QuickInstrumentations);
            }
            else if (bExecute)
            {
                _targetIndex = sourceIndex;
                MoveItem(iController.QuickInstrumentations, sourceIndex, _targetIndex);
                SetDisplayOrder(iController.QuickInstrumentations);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes each item's list position into DisplayIndex, so after a move the values run 0 to
    /// Count-1 in list order.
    /// </summary>
    void SetDisplayOrder(ObservableCollection<QuickInstrumentationViewModel> QuickInstrumentations)
    {
        for (int i = 0; i < QuickInstrumentations.Count; i++)
        {
            QuickInstrumentations[i].DisplayIndex = i;
        }
    }

    /// <summary>
    /// Preview check used by Over; passing false means the collection is never changed here.
    /// </summary>
    public override bool Validate(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        if (e.Source is not Control)
        {
            return false;
        }

        if (sender is not ListBox listBox)
        {
            return false;
        }

        return Validate<QuickInstrumentationViewModel> (listBox, e, sourceContext, targetContext, false);
    }

    /// <summary>
    /// Runs on drop; the same checks run again, and this time the move is applied.
    /// </summary>
    public override bool Execute(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        if (e.Source is not Control)
        {
            return false;
        }

        if (sender is not ListBox listBox)
        {
            return false;
        }

        return Validate<QuickInstrumentationViewModel>(listBox, e, sourceContext, targetContext, true);
    }

    /// <summary>
    /// Runs on pointer press. The container and transforms are set up only while none is held, so a
    /// repeated call during one drag keeps the first item.
    /// </summary>
    void Started(Control control, PointerEventArgs e)
    {
        var listBox = control.FindAncestorOfType<ListBox>(includeSelf: false);
        if (listBox is null)
        {
            return;
        }

        _listBox = listBox;
        _start = e.GetPosition(listBox);

        if (_draggedContainer is null && _start is { } position)
        {
            var visualSource = listBox.GetVisualAt(position);
            // The item is found by walking up from the visual under the start point; if that point
            // is not inside an item, the container stays null and every Validate call fails.
            _draggedContainer = visualSource?.FindAncestorOfType<ListBoxItem>(includeSelf: false);
            if (_draggedContainer is not null)
            {
                _draggedContainer.Classes.Add("dragging");
            }

            // Gives each realized container its own TranslateTransform. Moved needs these: it
            // returns early if the dragged container has none and skips any neighbour without one.
            AddTransforms(listBox);
        }

        if (_scrollViewer is null)
        {
            // Looks for a scroll viewer with this template name among the list's descendants. If
            // none is found the offsets stay null, so AutoScroll and Moved both do nothing.
            _scrollViewer = listBox.GetVisualDescendants().OfType<ScrollViewer>()
                .FirstOrDefault(sv => sv.Name == "PART_VerticalScrollViewer");
            if (_scrollViewer is not null)
            {
                _initialOffsetY = _scrollViewer.Offset.Y;
                _offsetY = _initialOffsetY;

                // Largest vertical offset, used by AutoScroll to stop stepping down.
                _maxOffsetY = _scrollViewer.ScrollBarMaximum.Y;
            }
        }
    }

    void Released()
    {
        // Drags that never passed Validate change no selection, but their state is still cleared
        // so a later Started sets up a new container.
        if (_enableDrag || _listBox is not null)
        {
            RemoveTransforms(_listBox);
            if (_enableDrag && _listBox is not null)
            {
                // Selects the slot the item was dropped into; when _targetIndex is -1, no item
                // ends up selected.
                _listBox.SelectedIndex = _targetIndex;
            }

            if (_draggedContainer is not null)
            {
                _draggedContainer.Classes.Remove("dragging");
            }

            _targetIndex = -1;
            _enableDrag = false;

            _listBox = null;
            _draggedContainer = null;

            _offsetY = null;
            _initialOffsetY = null;
            _scrollViewer = null;

            _start = null;
        }
    }

    /// <summary>
    /// Only realized containers get a transform, since ContainerFromIndex returns null for items
    /// that have none.
    /// </summary>
    void AddTransforms(ItemsControl itemsControl)
    {
        if (itemsControl is null)
        {
            return;
        }

        for (int i = 0; i < itemsControl.Items.Count; i++)
        {
            var container = itemsControl.ContainerFromIndex(i);
            if (container is not null)
            {
                container.RenderTransform = new TranslateTransform();
            }
        }
    }

    void RemoveTransforms(ItemsControl itemsControl)
    {
        if (itemsControl is null)
        {
            return;
        }

        for (int i = 0; i < itemsControl.Items.Count; i++)
        {
            var container = itemsControl.ContainerFromIndex(i);
            if (container is not null)
            {
                container.RenderTransform = null;
            }
        }

        if (_draggedContainer is not null)
        {
            _draggedContainer.RenderTransform = null;
        }
    }

    /// <summary>
    /// Called on each Over. It shifts the dragged container by the pointer's vertical travel plus
    /// the distance scrolled, then moves each neighbour it overlaps one item height toward the
    /// freed slot, recording the furthest of them as _targetIndex.
    /// </summary>
    void Moved(object? sender, DragEventArgs e)
    {
        if (_listBox?.Items is null
            || _draggedContainer?.RenderTransform is null
            || _enableDrag == false
            || _offsetY is null || _initialOffsetY is null
            || _start is null)
        {
            return;
        }

        var position = e.GetPosition(_listBox);
        var offsetDelta = _offsetY.Value - _initialOffsetY.Value;
        // Example: start Y 100, current Y 110, tracked offset gone from 0 to 32 gives offsetMove
        // 110 - 100 + 32 = 42.
        var offsetMove = position.Y - _start.Value.Y + offsetDelta;

        var xTransform = (TranslateTransform)_draggedContainer.RenderTransform;
        xTransform.Y = offsetMove;

        _targetIndex = -1;
        var sourceBound = _draggedContainer.Bounds;

        // s1 is the dragged item's resting top; s2 and s3 are its shifted top and bottom.
        var s1 = sourceBound.Y;
        var s2 = sourceBound.Y + offsetMove;
        var s3 = (sourceBound.Y + offsetMove) + sourceBound.Height;
        for (int i = 0; i < _listBox.Items.Count; i++)
        {
            var container = _listBox.ContainerFromIndex(i);
            if (container?.RenderTransform is TranslateTransform tt && container != _draggedContainer)
            {
                var targetBound = container.Bounds;

                var t1 = targetBound.Y;
                var t1Mid = targetBound.Y + (targetBound.Height / 2d);

                var currentIndex = _listBox.IndexFromContainer(container);
                // Example: a neighbour below the source whose midpoint the dragged bottom has
                // reached moves up one height, and the largest such index wins. Source Y 40,
                // height 20, moved 30 gives s3 90. Items at Y 60 and 80 (midpoints 70 and 90) both
                // qualify, so the target is the item at 80.
                if (t1 > s1 && s3 >= t1Mid)
                {
                    tt.Y = -sourceBound.Height;
                    _targetIndex = _targetIndex == -1 ? currentIndex : (currentIndex > _targetIndex ? currentIndex : _targetIndex);
                }
                else if (t1 < s1 && s2 <= t1Mid)
                {
                    // A neighbour above the source whose midpoint the dragged top has passed moves
                    // down one height, and the smallest such index wins, giving the highest slot
                    // reached.
                    tt.Y = sourceBound.Height;
                    _targetIndex = _targetIndex == -1 ? currentIndex : (currentIndex < _targetIndex ? currentIndex : _targetIndex);
                }
                else
                {
                    // Neighbours that are not crossed return to their resting place.
                    tt.Y = default;
                }
            }
        }
    }

    /// <summary>
    /// The Validate result only sets the shown effects. Moved and AutoScroll still run either way,
    /// and Moved itself waits until a Validate call has set _enableDrag.
    /// </summary>
    public override void Over(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        if (!Validate(sender, e, sourceContext, targetContext, null))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
        }
        else
        {
            e.DragEffects |= (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            e.Handled = true;
        }

        Moved(sourceContext, e);

        AutoScroll(sender, e);
    }

    /// <summary>
    /// Steps the viewer one line when the pointer is within _tolerance of its top or bottom edge,
    /// measured in PART_MainGrid coordinates. Example: with the top at 50 and tolerance 20, the
    /// view scrolls up for pointer Y strictly between 30 and 70, unless the tracked offset is
    /// already 0.
    /// </summary>
    public void AutoScroll(object? sender, DragEventArgs e)
    {
        if (e.Source is not Control || sender is not ListBox listBox)
        {
            return;
        }

        if (_scrollViewer is null)
        {
            return;
        }

        var mainGrid = _scrollViewer.GetVisualAncestors().OfType<Grid>()
            .FirstOrDefault(g => g.Name == "PART_MainGrid");
        if (mainGrid is null)
        {
            return;
        }

        Point dragPositionInMainGrid = e.GetPosition(mainGrid);
        if (dragPositionInMainGrid.Y < (_scrollViewer.Bounds.Top + _tolerance)
            && dragPositionInMainGrid.Y > (_scrollViewer.Bounds.Top - _tolerance)
            && _offsetY.HasValue)
        {
            if (_offsetY <= 0)
            {
                return;
            }

            // The tracked offset changes by one small step, stopping at the top, together with
            // LineUp, so Moved can make up for the scroll.
            _offsetY = Math.Max(0, _offsetY.Value - _scrollViewer.SmallChange.Height);

            _scrollViewer.LineUp();
            return;
        }
        if (dragPositionInMainGrid.Y < (_scrollViewer.Bounds.Bottom + _tolerance)
            && dragPositionInMainGrid.Y > (_scrollViewer.Bounds.Bottom - _tolerance)
            && _offsetY.HasValue)
        {
            // Stops stepping down once the tracked offset reaches the maximum recorded in Started.
            if (_offsetY >= _maxOffsetY)
            {
                return;
            }

            _offsetY = _offsetY + _scrollViewer.SmallChange.Height;

            _scrollViewer.LineDown();
        }
    }
}
