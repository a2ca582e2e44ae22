/*
 * Collects left-button drag positions on the canvas into a path, shows them in the dashed polyline
 * as the pointer moves, and on release converts them to LinePoint values for PathDrawn subscribers
 * and then the view model's FinishDrawingAsync. Pressing starts a fresh path and captures the
 * pointer, and losing capture discards it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.Editor;
using rallezo.ViewModels.Editor;

namespace rallezo.Views.Editor;

public partial class FreeformDrawingOverlay : UserControl
{
    private readonly List<Avalonia.Point> _path = [];
    private bool _isDrawing;

    public event Action<IReadOnlyList<LinePoint>>? PathDrawn;

    public FreeformDrawingOverlay()
    {
        InitializeComponent();
        DrawingCanvas.PointerPressed += OnPointerPressed;
        DrawingCanvas.PointerMoved += OnPointerMoved;
        DrawingCanvas.PointerReleased += OnPointerReleased;
        DrawingCanvas.PointerCaptureLost += (_, _) => Clear();
    }

    public void Clear()
    {
        _isDrawing = false;
        _path.Clear();
        DrawnPath.Points = new List<Avalonia.Point>();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(DrawingCanvas).Properties.IsLeftButtonPressed)
            return;

        Clear();
        _isDrawing = true;
        _path.Add(e.GetPosition(DrawingCanvas));
        e.Pointer.Capture(DrawingCanvas);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDrawing) return;

        var point = e.GetPosition(DrawingCanvas);
        // While drawing, _path always holds at least the press point. A move less than 0.5 units
        // from the last point is dropped: going from (10,10) to (10.3,10.2) is about 0.36 away and
        // adds nothing.
        if (Avalonia.Point.Distance(point, _path[^1]) < 0.5) return;

        _path.Add(point);
        DrawnPath.Points = _path.ToList();
        e.Handled = true;
    }

    private async void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDrawing) return;

        // The points are copied here because Clear below empties _path, and PathDrawn subscribers
        // get them before the view model is awaited.
        var points = _path.Select(point => new LinePoint(point.X, point.Y)).ToList();
        _isDrawing = false;
        e.Pointer.Capture(null);
        Clear();
        e.Handled = true;

        PathDrawn?.Invoke(points);
        if (DataContext is EditorViewModel viewModel)
        {
            await viewModel.FinishDrawingAsync(points);
        }
    }
}
