// Stand-in for GridExtra.Avalonia's ResponsiveGrid: a twelve-column panel in the manner of
// Bootstrap. Each child spans XS, SM, MD or LG columns, as the panel's width falls in the extra
// small (under 768), small (under 992), medium (under 1200) or large range; a range left unset
// takes the span of the next smaller one, and a child with none set spans the whole row. Children
// flow left to right and start a new row where the next one no longer fits.
using Avalonia;
using Avalonia.Controls;

namespace GridExtra.Avalonia;

public class ResponsiveGrid : Panel
{
    private const int Columns = 12;
    private const double SmallWidth = 768;
    private const double MediumWidth = 992;
    private const double LargeWidth = 1200;

    public static readonly AttachedProperty<int> XSProperty =
        AvaloniaProperty.RegisterAttached<ResponsiveGrid, Control, int>("XS");

    public static readonly AttachedProperty<int> SMProperty =
        AvaloniaProperty.RegisterAttached<ResponsiveGrid, Control, int>("SM");

    public static readonly AttachedProperty<int> MDProperty =
        AvaloniaProperty.RegisterAttached<ResponsiveGrid, Control, int>("MD");

    public static readonly AttachedProperty<int> LGProperty =
        AvaloniaProperty.RegisterAttached<ResponsiveGrid, Control, int>("LG");

    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<ResponsiveGrid, double>(nameof(ColumnSpacing));

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<ResponsiveGrid, double>(nameof(RowSpacing));

    static ResponsiveGrid()
    {
        AffectsMeasure<ResponsiveGrid>(ColumnSpacingProperty, RowSpacingProperty);
        AffectsParentMeasure<ResponsiveGrid>(XSProperty, SMProperty, MDProperty, LGProperty);
    }

    public double ColumnSpacing
    {
        get => GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    public static int GetXS(Control element) => element.GetValue(XSProperty);
    public static void SetXS(Control element, int value) => element.SetValue(XSProperty, value);
    public static int GetSM(Control element) => element.GetValue(SMProperty);
    public static void SetSM(Control element, int value) => element.SetValue(SMProperty, value);
    public static int GetMD(Control element) => element.GetValue(MDProperty);
    public static void SetMD(Control element, int value) => element.SetValue(MDProperty, value);
    public static int GetLG(Control element) => element.GetValue(LGProperty);
    public static void SetLG(Control element, int value) => element.SetValue(LGProperty, value);

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = availableSize.Width;
        var unit = ColumnWidth(width);
        var cells = Place(width);
        var rowHeights = new double[cells.Count == 0 ? 0 : cells[^1].Row + 1];
        var rowWidths = new double[rowHeights.Length];

        foreach (var (child, row, column, span) in cells)
        {
            child.Measure(new Size(SpanWidth(unit, span), double.PositiveInfinity));
            rowHeights[row] = Math.Max(rowHeights[row], child.DesiredSize.Height);
            rowWidths[row] += child.DesiredSize.Width + (column > 0 ? ColumnSpacing : 0);
        }

        var height = rowHeights.Sum() + Math.Max(0, rowHeights.Length - 1) * RowSpacing;
        return new Size(double.IsInfinity(width) ? rowWidths.DefaultIfEmpty().Max() : width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var unit = ColumnWidth(finalSize.Width);
        var cells = Place(finalSize.Width);
        var rowHeights = new double[cells.Count == 0 ? 0 : cells[^1].Row + 1];

        foreach (var (child, row, _, _) in cells)
        {
            rowHeights[row] = Math.Max(rowHeights[row], child.DesiredSize.Height);
        }

        var top = 0d;
        var currentRow = 0;
        foreach (var (child, row, column, span) in cells)
        {
            for (; currentRow < row; currentRow++)
            {
                top += rowHeights[currentRow] + RowSpacing;
            }

            var left = column * (unit + ColumnSpacing);
            child.Arrange(new Rect(left, top, SpanWidth(unit, span), rowHeights[row]));
        }

        return finalSize;
    }

    private double ColumnWidth(double width) =>
        double.IsInfinity(width) ? double.PositiveInfinity : Math.Max(0, (width - (Columns - 1) * ColumnSpacing) / Columns);

    private double SpanWidth(double unit, int span) => span * unit + (span - 1) * ColumnSpacing;

    /// <summary>The row, first column and span of every visible child at the given panel width.</summary>
    private List<(Control Child, int Row, int Column, int Span)> Place(double width)
    {
        var cells = new List<(Control, int, int, int)>();
        var row = 0;
        var column = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
            {
                continue;
            }

            var span = SpanOf(child, width);
            if (column + span > Columns)
            {
                row++;
                column = 0;
            }

            cells.Add((child, row, column, span));
            column += span;
        }

        return cells;
    }

    private static int SpanOf(Control child, double width)
    {
        var span = width >= LargeWidth ? GetLG(child) : 0;
        if (span == 0 && width >= MediumWidth) span = GetMD(child);
        if (span == 0 && width >= SmallWidth) span = GetSM(child);
        if (span == 0) span = GetXS(child);
        return span is > 0 and <= Columns ? span : Columns;
    }
}
