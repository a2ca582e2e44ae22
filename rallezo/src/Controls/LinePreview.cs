/*
 * A short sample of a line as the editor draws it: its style, its width, and an arrow head at its
 * end, or at its start when AtStart is set. It is drawn in the text colour, so it reads in a list
 * of choices the way their names would.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;

namespace rallezo.Controls;

public class LinePreview : Control
{
    public static readonly StyledProperty<LineStyle> LineStyleProperty =
        AvaloniaProperty.Register<LinePreview, LineStyle>(nameof(LineStyle));

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<LinePreview, double>(nameof(StrokeThickness), 1);

    public static readonly StyledProperty<ArrowHead> ArrowHeadProperty =
        AvaloniaProperty.Register<LinePreview, ArrowHead>(nameof(ArrowHead));

    public static readonly StyledProperty<bool> AtStartProperty =
        AvaloniaProperty.Register<LinePreview, bool>(nameof(AtStart));

    static LinePreview()
    {
        AffectsRender<LinePreview>(LineStyleProperty, StrokeThicknessProperty, ArrowHeadProperty, AtStartProperty,
            TextElement.ForegroundProperty);
        AffectsMeasure<LinePreview>(StrokeThicknessProperty, ArrowHeadProperty);
    }

    public LineStyle LineStyle
    {
        get => GetValue(LineStyleProperty);
        set => SetValue(LineStyleProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public ArrowHead ArrowHead
    {
        get => GetValue(ArrowHeadProperty);
        set => SetValue(ArrowHeadProperty, value);
    }

    public bool AtStart
    {
        get => GetValue(AtStartProperty);
        set => SetValue(AtStartProperty, value);
    }

    /// <summary>
    /// A thin line is drawn at least 1 wide, so every style shows.
    /// </summary>
    private double Thickness => Math.Max(StrokeThickness, 1);

    protected override Size MeasureOverride(Size availableSize) =>
        new(64, Math.Max(16, CanvasLineGeometry.ArrowHeadLength(Thickness) * 0.8 + 4));

    public override void Render(DrawingContext context)
    {
        var color = TextElement.GetForeground(this) is ISolidColorBrush brush ? brush.Color : Colors.Black;
        var y = Bounds.Height / 2;
        var drawing = CanvasLineGeometry.GetDrawing(
            new LinePoint(4, y), new LinePoint(Bounds.Width - 4, y), Thickness, LineStyle,
            AtStart ? ArrowHead : ArrowHead.ArrowHeadNone,
            AtStart ? ArrowHead.ArrowHeadNone : ArrowHead);
        CanvasLine.Draw(context, drawing, Thickness, color);
    }
}
