// Stand-in for PanAndZoom's ZoomBorder: a border that zooms and pans its child through a matrix.
// The mouse wheel with ZoomKeyModifiers held zooms by ZoomSpeed about the pointer; dragging with a
// PanButton pans (the left button only while Space is held, when UseSpaceAsLeftButtonPanKeyModifier
// is set). ZoomX and ZoomY follow the matrix; setting either zooms both ways about the centre.
// ZoomChanged tells of every change of the matrix.
// Zoom stays between the Min and Max values; Stretch and EnableConstrains are kept for the markup,
// and no stretch or pan limits are applied.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace PanAndZoom;

/// <summary>
/// The mouse buttons that pan.
/// </summary>
[Flags]
public enum ButtonName
{
    Left = 1,
    Right = 2,
    Middle = 4
}

/// <summary>
/// How the child is fitted when the border is laid out.
/// </summary>
public enum StretchMode
{
    None,
    Fill,
    Uniform,
    UniformToFill
}

public class ZoomBorder : Border
{
    public static readonly StyledProperty<double> ZoomXProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(ZoomX), 1.0, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> ZoomYProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(ZoomY), 1.0, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> MinZoomXProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MinZoomX), double.NegativeInfinity);

    public static readonly StyledProperty<double> MaxZoomXProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MaxZoomX), double.PositiveInfinity);

    public static readonly StyledProperty<double> MinZoomYProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MinZoomY), double.NegativeInfinity);

    public static readonly StyledProperty<double> MaxZoomYProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MaxZoomY), double.PositiveInfinity);

    public static readonly StyledProperty<double> ZoomSpeedProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(ZoomSpeed), 1.2);

    public static readonly StyledProperty<KeyModifiers> ZoomKeyModifiersProperty =
        AvaloniaProperty.Register<ZoomBorder, KeyModifiers>(nameof(ZoomKeyModifiers), KeyModifiers.None);

    public static readonly StyledProperty<ButtonName> PanButtonProperty =
        AvaloniaProperty.Register<ZoomBorder, ButtonName>(nameof(PanButton), ButtonName.Middle);

    public static readonly StyledProperty<bool> UseSpaceAsLeftButtonPanKeyModifierProperty =
        AvaloniaProperty.Register<ZoomBorder, bool>(nameof(UseSpaceAsLeftButtonPanKeyModifier));

    public static readonly StyledProperty<StretchMode> StretchProperty =
        AvaloniaProperty.Register<ZoomBorder, StretchMode>(nameof(Stretch), StretchMode.Uniform);

    public static readonly StyledProperty<bool> EnableConstrainsProperty =
        AvaloniaProperty.Register<ZoomBorder, bool>(nameof(EnableConstrains), true);

    private Matrix _matrix = Matrix.Identity;
    private bool _updatingZoom;
    private bool _spaceHeld;
    private Point? _panFrom;

    public double ZoomX { get => GetValue(ZoomXProperty); set => SetValue(ZoomXProperty, value); }
    public double ZoomY { get => GetValue(ZoomYProperty); set => SetValue(ZoomYProperty, value); }
    public double MinZoomX { get => GetValue(MinZoomXProperty); set => SetValue(MinZoomXProperty, value); }
    public double MaxZoomX { get => GetValue(MaxZoomXProperty); set => SetValue(MaxZoomXProperty, value); }
    public double MinZoomY { get => GetValue(MinZoomYProperty); set => SetValue(MinZoomYProperty, value); }
    public double MaxZoomY { get => GetValue(MaxZoomYProperty); set => SetValue(MaxZoomYProperty, value); }
    public double ZoomSpeed { get => GetValue(ZoomSpeedProperty); set => SetValue(ZoomSpeedProperty, value); }
    public KeyModifiers ZoomKeyModifiers { get => GetValue(ZoomKeyModifiersProperty); set => SetValue(ZoomKeyModifiersProperty, value); }
    public ButtonName PanButton { get => GetValue(PanButtonProperty); set => SetValue(PanButtonProperty, value); }
    public bool UseSpaceAsLeftButtonPanKeyModifier { get => GetValue(UseSpaceAsLeftButtonPanKeyModifierProperty); set => SetValue(UseSpaceAsLeftButtonPanKeyModifierProperty, value); }
    public StretchMode Stretch { get => GetValue(StretchProperty); set => SetValue(StretchProperty, value); }
    public bool EnableConstrains { get => GetValue(EnableConstrainsProperty); set => SetValue(EnableConstrainsProperty, value); }

    /// <summary>
    /// The transform now applied to the child.
    /// </summary>
    public Matrix Matrix => _matrix;

    /// <summary>
    /// Raised after every change of the transform: a zoom or a pan.
    /// </summary>
    public event EventHandler? ZoomChanged;

    public ZoomBorder()
    {
        AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Bubble);
        AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel);
        AddHandler(PointerCaptureLostEvent, (_, _) => _panFrom = null, RoutingStrategies.Bubble);
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Space) _spaceHeld = true; }, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => { if (e.Key == Key.Space) _spaceHeld = false; }, RoutingStrategies.Tunnel);
        LostFocus += (_, _) => _spaceHeld = false;
    }

    /// <summary>
    /// Replaces the transform; zoom outside the limits is clamped about the origin.
    /// </summary>
    public void SetMatrix(Matrix matrix, bool skipTransitions = false)
    {
        var scaleX = Clamp(matrix.M11, MinZoomX, MaxZoomX);
        var scaleY = Clamp(matrix.M22, MinZoomY, MaxZoomY);
        _matrix = new Matrix(scaleX, matrix.M12, matrix.M21, scaleY, matrix.M31, matrix.M32);
        Apply();
    }

    /// <summary>
    /// Multiplies the zoom by <paramref name="ratio"/>, keeping the point under (x, y) in place.
    /// </summary>
    public void ZoomDeltaTo(double ratio, double x, double y)
    {
        var scaleX = Clamp(_matrix.M11 * ratio, MinZoomX, MaxZoomX);
        var scaleY = Clamp(_matrix.M22 * ratio, MinZoomY, MaxZoomY);
        ZoomTo(scaleX, scaleY, x, y);
    }

    private void ZoomTo(double scaleX, double scaleY, double x, double y)
    {
        if (_matrix.M11 == 0 || _matrix.M22 == 0) return;
        // The content point under (x, y) stays there: offset' = p - (p - offset) * new / old.
        var offsetX = x - (x - _matrix.M31) * scaleX / _matrix.M11;
        var offsetY = y - (y - _matrix.M32) * scaleY / _matrix.M22;
        _matrix = new Matrix(scaleX, 0, 0, scaleY, offsetX, offsetY);
        Apply();
    }

    public void PanDelta(double dx, double dy)
    {
        _matrix = new Matrix(_matrix.M11, _matrix.M12, _matrix.M21, _matrix.M22, _matrix.M31 + dx, _matrix.M32 + dy);
        Apply();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ChildProperty)
        {
            Apply();
        }
        else if (!_updatingZoom && (change.Property == ZoomXProperty || change.Property == ZoomYProperty))
        {
            // A zoom set from outside (a binding) zooms both ways about the centre of the border;
            // a value of zero or less is not a zoom.
            var zoom = change.GetNewValue<double>();
            if (zoom <= 0) return;
            var scaleX = Clamp(zoom, MinZoomX, MaxZoomX);
            var scaleY = Clamp(zoom, MinZoomY, MaxZoomY);
            ZoomTo(scaleX, scaleY, Bounds.Width / 2, Bounds.Height / 2);
        }
    }

    private void Apply()
    {
        if (Child is { } child)
        {
            child.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
            child.RenderTransform = new MatrixTransform(_matrix);
        }

        _updatingZoom = true;
        try
        {
            SetCurrentValue(ZoomXProperty, _matrix.M11);
            SetCurrentValue(ZoomYProperty, _matrix.M22);
        }
        finally
        {
            _updatingZoom = false;
        }

        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.KeyModifiers != ZoomKeyModifiers) return;

        var point = e.GetPosition(this);
        var ratio = e.Delta.Y > 0 ? ZoomSpeed : e.Delta.Y < 0 ? 1 / ZoomSpeed : 1;
        ZoomDeltaTo(ratio, point.X, point.Y);
        e.Handled = true;
    }

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var properties = e.GetCurrentPoint(this).Properties;
        var pans = (properties.IsLeftButtonPressed && PanButton.HasFlag(ButtonName.Left)
                       && (!UseSpaceAsLeftButtonPanKeyModifier || _spaceHeld))
                   || (properties.IsMiddleButtonPressed && PanButton.HasFlag(ButtonName.Middle))
                   || (properties.IsRightButtonPressed && PanButton.HasFlag(ButtonName.Right));
        if (!pans) return;

        // A left press that the children should get (no Space needed) is left to them; the pan
        // only starts once it reaches this border unhandled.
        if (properties.IsLeftButtonPressed && !UseSpaceAsLeftButtonPanKeyModifier && e.Source != this) return;

        _panFrom = e.GetPosition(this);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (_panFrom is not { } from) return;

        var point = e.GetPosition(this);
        PanDelta(point.X - from.X, point.Y - from.Y);
        _panFrom = point;
        e.Handled = true;
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_panFrom is null) return;

        _panFrom = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private static double Clamp(double value, double min, double max) => Math.Min(Math.Max(value, min), max);
}
