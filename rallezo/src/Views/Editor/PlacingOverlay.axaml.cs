/*
 * Turns left-button drags on the canvas into dashed previews sized from the press point and the
 * current pointer, then passes the press point, release point and Shift state to the view model's
 * PlaceAsync. The press point in _pressed is shared by the three pointer handlers: pressing sets
 * it and captures the pointer, moving reads it, and releasing or losing capture clears it and
 * hides the previews. The pending-cut outline separately follows the PendingCutMarker of whichever
 * EditorViewModel is the current DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using rallezo.Services.Editor;
using ReactiveUI;
using rallezo.ViewModels.Editor;

namespace rallezo.Views.Editor;

public partial class PlacingOverlay : UserControl
{
    /// <summary>
    /// Null whenever no drag is active, so move and release do nothing until a left press has set
    /// it.
    /// </summary>
    private Point? _pressed;

    public PlacingOverlay()
    {
        InitializeComponent();
        PlacingCanvas.PointerPressed += OnPointerPressed;
        PlacingCanvas.PointerMoved += OnPointerMoved;
        PlacingCanvas.PointerReleased += OnPointerReleased;
        PlacingCanvas.PointerCaptureLost += (_, _) => Clear();

        // Switch drops the subscription to the previous view model when DataContext changes, and a
        // context that is not an EditorViewModel yields an empty list, which hides the outline.
        Observable.Switch(this.GetObservable(DataContextProperty)
            .Select(context => context is EditorViewModel vm
                ? vm.WhenAnyValue((EditorViewModel e) => e.PendingCutMarker)
                : Observable.Return<IReadOnlyList<IReadOnlyList<LinePoint>>>(Array.Empty<IReadOnlyList<LinePoint>>())))
            .Subscribe(ShowPendingCut);
    }

    private void ShowPendingCut(IReadOnlyList<IReadOnlyList<LinePoint>> strokes)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Strokes with no points are skipped because a figure needs a first point, and each
            // figure is left open and unfilled so it draws as a polyline.
            foreach (var stroke in strokes.Where(stroke => stroke.Count > 0))
            {
                context.BeginFigure(new Point(stroke[0].X, stroke[0].Y), false);
                foreach (var point in stroke.Skip(1))
                    context.LineTo(new Point(point.X, point.Y));
                context.EndFigure(false);
            }
        }

        PendingCut.Data = geometry;
        PendingCut.IsVisible = strokes.Count > 0;
    }

    /// <summary>
    /// The chained assignment sets _pressed to null, so the whole expression is false and all three
    /// previews are hidden.
    /// </summary>
    public void Clear() => DraggedLine.IsVisible = DraggedOval.IsVisible = DraggedBox.IsVisible = (_pressed = null) is not null;

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(PlacingCanvas).Properties.IsLeftButtonPressed) return;
        
        Clear();
        _pressed = e.GetPosition(PlacingCanvas);
        // Capture keeps move and release events coming to the canvas even after the pointer leaves
        // it.
        e.Pointer.Capture(PlacingCanvas);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressed is not { } start || DataContext is not EditorViewModel vm) return;

        var current = e.GetPosition(PlacingCanvas);
        switch (vm.Placing)
        {
            case PlacingTool.Rectangle or PlacingTool.Oval or PlacingTool.Circle:
                // With a press at (50,40) and the pointer at (20,60), width is 30 and height 20, a
                // Circle makes both 30, and the shape's left is 50-30=20 and its top is 40.
                var width = Math.Abs(current.X - start.X);
                var height = Math.Abs(current.Y - start.Y);
                if (vm.Placing == PlacingTool.Circle) width = height = Math.Max(width, height);
                
                var shape = vm.Placing is PlacingTool.Rectangle ? (Shape)DraggedBox : DraggedOval;
                shape.Width = width;
                shape.Height = height;
                Canvas.SetLeft(shape, current.X < start.X ? start.X - width : start.X);
                Canvas.SetTop(shape, current.Y < start.Y ? start.Y - height : start.Y);
                shape.IsVisible = true;
                break;
            case PlacingTool.Line or PlacingTool.Cut:
                // This snapping affects only the preview; on release, only the Shift flag is
                // passed and PlaceAsync receives the raw end point.
                var end = e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                    ? CanvasLineGeometry.Snap(new LinePoint(start.X, start.Y), new LinePoint(current.X, current.Y))
                    : new LinePoint(current.X, current.Y);
                DraggedLine.StartPoint = start;
                DraggedLine.EndPoint = new Point(end.X, end.Y);
                DraggedLine.IsVisible = true;
                break;
        }
        e.Handled = true;
    }

    private async void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_pressed is not { } start) return;

        var end = e.GetPosition(PlacingCanvas);
        var snap = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        e.Pointer.Capture(null);
        // The press point is already copied to start, so _pressed is cleared before awaiting
        // placement and a new press can begin a drag while PlaceAsync runs.
        Clear();
        e.Handled = true;
        if (DataContext is EditorViewModel vm) await vm.PlaceAsync(new LinePoint(start.X, start.Y), new LinePoint(end.X, end.Y), snap);
    }
}
