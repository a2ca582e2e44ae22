/*
 * Lets the user reorder the section list by dragging its items inside a ListBox. BeforeDragDrop
 * records the pressed ListBoxItem, the start point and the first ScrollViewer under the list. Each
 * Over validates the drag, slides items with TranslateTransforms to preview the new order, picks a
 * target index and scrolls near the viewer's edges. Execute moves the matching SectionModel within
 * SectionSettingsViewModel.Sections and renumbers SectionDisplayIndex. AfterDragDrop removes the
 * transforms, selects the target slot and clears the per-drag fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Section;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Behaviors;

public class SectionSettingsListBoxDropHandler : DropHandlerBase, IDragHandler
{
    /// <summary>
    /// Half-width, in pixels, of the band around the viewer's top and bottom in which AutoScroll
    /// steps the view.
    /// </summary>
    private int _tolerance = 20;
    private bool _enableDrag;
    private Point? _start;
    /// <summary>
    /// Landing index computed by Moved; -1 means no neighbour is crossed, and Released also resets
    /// it to -1.
    /// </summary>
    private int _targetIndex;

    // source inofrmation
    private ListBox? _listBox;
    private ListBoxItem? _draggedContainer;

    // autoscroll
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Offsets tracked by this handler: the start value, the value after AutoScroll's steps, and
    /// the maximum. Moved uses the difference between the first two.
    /// </summary>
    private double? _initialOffsetY;
    private double? _offsetY;
    private double? _maxOffsetY;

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
    /// Shared by Over and Execute. The drag is accepted only as a pure Move, onto the section
    /// settings view model, with a recorded container and a source whose model is in Sections. With
    /// bExecute the model is moved to _targetIndex, or kept at its own index when no target was
    /// found, and all sections are renumbered.
    /// </summary>
    private bool Validate<T>(
        ListBox listBox, 
        DragEventArgs e, 
        object? sourceContext, 
        object? targetContext,
        bool bExecute) where T : SectionViewModel
    {
        if (targetContext is not SectionSettingsViewModel SectionSettingsViewModel
            || listBox.GetVisualAt(e.GetPosition(listBox)) is not Control)
        {
            return false;
        }

        if (sourceContext is not T
            || e.Source is not Control)
        {
            return false;
        }

        // The list items are SectionViewModels, but the collection holds their SectionModel, so
        // the index is looked up by that model.
        int sourceIndex = SectionSettingsViewModel.Sections.IndexOf(((T)sourceContext).SectionModel);
        if (sourceIndex < 0)
        {
            return false;
        }

        // dragging outside ListBox [not supported]
        if (_draggedContainer is null)
        {
            return false;
        }

        _enableDrag = true;

        if (e.DragEffects == DragDropEffects.Move)
        {
            if (bExecute && _targetIndex >= 0)
            {
                MoveItem(SectionSettingsViewModel.Sections, sourceIndex, _targetIndex);
                SetDisplayOrder(SectionSettingsViewModel.Sections);
            }
            else if (bExecute)
            {
                _targetIndex = sourceIndex;
                MoveItem(SectionSettingsViewModel.Sections, sourceIndex, _targetIndex);
                SetDisplayOrder(SectionSettingsViewModel.Sections);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets each model's SectionDisplayIndex to its position, giving 0 to Count-1 in list order.
    /// </summary>
    void SetDisplayOrder(ObservableCollection<SectionModel> Sections)
    {
        for (int i = 0; i < Sections.Count; i++)
        {
            Sections[i].SectionDisplayIndex = i;
        }
    }

    /// <summary>
    /// Preview path from Over; false keeps the collection unchanged.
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

        return Validate<SectionViewModel> (listBox, e, sourceContext, targetContext, false);
    }

    /// <summary>
    /// Drop path; it repeats the checks and applies the move.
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

        return Validate<SectionViewModel>(listBox, e, sourceContext, targetContext, true);
    }

    /// <summary>
    /// Runs on pointer press. It records the list and start point, takes the item under that point
    /// once per drag, and gives every realized container a transform for Moved to use.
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
            _draggedContainer = visualSource?.FindAncestorOfType<ListBoxItem>(includeSelf: false);
            if (_draggedContainer is not null)
            {
                _draggedContainer.Classes.Add("dragging");
            }

            AddTransforms(listBox);
        }

        if (_scrollViewer is null)
        {
            // Takes the first ScrollViewer found below the ListBox, whatever its name. Without
            // one, AutoScroll and Moved do nothing.
            _scrollViewer = listBox.FindDescendantOfType<ScrollViewer>(includeSelf: false);
            if (_scrollViewer is not null)
            {
                _initialOffsetY = _scrollViewer.Offset.Y;
                _offsetY = _initialOffsetY;

                _maxOffsetY = _scrollViewer.ScrollBarMaximum.Y;
            }
        }
    }

    void Released()
    {
        // Resets whatever Started set up; the selection only changes when Validate enabled the drag.
        if (_enableDrag || _listBox is not null)
        {
            RemoveTransforms(_listBox);
            if (_enableDrag && _listBox is not null)
            {
                // Selects the drop slot; a _targetIndex of -1 leaves nothing selected.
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
    /// Called on every Over once a drag is enabled. It moves the dragged item with the pointer,
    /// corrected by the scrolled distance, and shifts each crossed neighbour one item height so the
    /// free slot follows it.
    /// </summary>
    void Moved(object? sender, DragEventArgs e)
    {
        if (_listBox is null
            || _draggedContainer?.RenderTransform is null
            || _enableDrag == false
            || _offsetY is null || _initialOffsetY is null
            || _start is null)
        {
            return;
        }

        var position = e.GetPosition(_listBox);
        var offsetDelta = _offsetY.Value - _initialOffsetY.Value;
        // Example: start Y 200, current Y 150, no scrolling gives offsetMove -50, an upward move.
        var offsetMove = position.Y - _start.Value.Y + offsetDelta;

        var xTransform = (TranslateTransform)_draggedContainer.RenderTransform;
        xTransform.Y = offsetMove;

        _targetIndex = -1;
        var sourceBound = _draggedContainer.Bounds;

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
                // A neighbour below whose midpoint the dragged bottom reaches moves up one height,
                // and the largest such index becomes the target.
                if (t1 > s1 && s3 >= t1Mid)
                {
                    tt.Y = -sourceBound.Height;
                    _targetIndex = _targetIndex == -1 ? currentIndex : (currentIndex > _targetIndex ? currentIndex : _targetIndex);
                }
                else if (t1 < s1 && s2 <= t1Mid)
                {
                    tt.Y = sourceBound.Height;
                    _targetIndex = _targetIndex == -1 ? currentIndex : (currentIndex < _targetIndex ? currentIndex : _targetIndex);
                }
                else
                {
                    // Neighbours that are not crossed go back to their resting place.
                    tt.Y = default;
                }
            }
        }
    }

    /// <summary>
    /// Effects come from Validate, but Moved and AutoScroll run on every call, and Moved returns
    /// early until _enableDrag is set.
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

        // Position relative to the scroll viewer itself, compared against its own top (0) and
        // its height.
        Point dragPositionInScrollViewer = e.GetPosition(_scrollViewer);
        // Example: with tolerance 20, pointer Y strictly between -20 and 20 scrolls up one line,
        // unless the tracked offset is already 0.
        if (dragPositionInScrollViewer.Y < (0 + _tolerance)
            && dragPositionInScrollViewer.Y > (0 - _tolerance)
            && _offsetY.HasValue)
        {
            if (_offsetY <= 0)
            {
                return;
            }

            _offsetY = Math.Max(0, _offsetY.Value - _scrollViewer.SmallChange.Height);

            _scrollViewer.LineUp();
            return;
        }
        // Example: for a viewer 300 high, pointer Y strictly between 280 and 320 scrolls down,
        // until the tracked offset reaches the maximum recorded in Started.
        if (dragPositionInScrollViewer.Y < (_scrollViewer.Bounds.Height + _tolerance)
            && dragPositionInScrollViewer.Y > (_scrollViewer.Bounds.Height - _tolerance)
            && _offsetY.HasValue)
        {
            if (_offsetY >= _maxOffsetY)
            {
                return;
            }

            _offsetY = _offsetY + _scrollViewer.SmallChange.Height;

            _scrollViewer.LineDown();
        }
    }
}
