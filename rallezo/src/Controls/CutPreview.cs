/*
 * A small sample of a cut as the editor draws it on one page: its two end markers when
 * ShowsMarkers is set, and the link between them in LinkStyle. It is drawn in the text colour, so
 * it reads in a list of choices the way their names would.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;

namespace rallezo.Controls;

public class CutPreview : Control
{
    private const double MarkerHeight = 14;
    private const double LineWidth = 1.5;

    public static readonly StyledProperty<CutLinkStyle> LinkStyleProperty =
        AvaloniaProperty.Register<CutPreview, CutLinkStyle>(nameof(LinkStyle));

    public static readonly StyledProperty<CutMarkerStyle> MarkerStyleProperty =
        AvaloniaProperty.Register<CutPreview, CutMarkerStyle>(nameof(MarkerStyle));

    public static readonly StyledProperty<bool> ShowsMarkersProperty =
        AvaloniaProperty.Register<CutPreview, bool>(nameof(ShowsMarkers));

    static CutPreview()
    {
        AffectsRender<CutPreview>(LinkStyleProperty, MarkerStyleProperty, ShowsMarkersProperty,
            TextElement.ForegroundProperty);
    }

    public CutLinkStyle LinkStyle
    {
        get => GetValue(LinkStyleProperty);
        set => SetValue(LinkStyleProperty, value);
    }

    public CutMarkerStyle MarkerStyle
    {
        get => GetValue(MarkerStyleProperty);
        set => SetValue(MarkerStyleProperty, value);
    }

    public bool ShowsMarkers
    {
        get => GetValue(ShowsMarkersProperty);
        set => SetValue(ShowsMarkersProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(64, MarkerHeight + 8);

    public override void Render(DrawingContext context)
    {
        var color = TextElement.GetForeground(this) is ISolidColorBrush brush ? brush.Color : Colors.Black;
        var width = Bounds.Width;
        var height = Bounds.Height;
        var style = new CutStyle(
            MarkerStyle, MarkerHeight, ShowsMarkers ? LineWidth : 0,
            LinkStyle, LinkStyle == CutLinkStyle.None ? 0 : LineWidth,
            ArrowHeadsPerPage: 1, CornerMargin: 0);
        var drawing = CutGeometry.GetPageDrawing(0,
            0, new LinePoint(8, height / 2), 0, new LinePoint(width - 8, height / 2),
            style, width, height);
        CanvasCut.Draw(context, drawing, color);
    }
}
