/*
 * Page-level drawing models that place shapes, lines, images and text on a page by position, page
 * size and page number. A single base carries placement, and a rectangular layer adds size. A
 * shape layer adds the stroke and fill that every shape and line type inherits. Text models carry
 * lines already laid out down to shaped glyph IDs with advances and offsets.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Services.Pdf.Models;

/// <summary>
/// ObjectId is nullable, so an object need not carry an identity.
/// </summary>
public class PageCanvasObjectModel
{
    public Guid? ObjectId { get; set; }

    public double X { get; set; } = 0;
    public double Y { get; set; } = 0;
    public double PageWidth { get; set; } = 0;
    public double PageHeight { get; set; } = 0;
    /// <summary>
    /// Defaults to 1 rather than 0.
    /// </summary>
    public int PageNumber { get; set; } = 1;
}

public class PageImageCanvasObjectModel : PageRectangularCanvasObjectModel
{
    public required byte[] ImageData { get; set; }
}

/// <summary>
/// Adds nothing to the shape layer; the type alone tells a rectangle from an oval.
/// </summary>
public class PageRectangleCanvasObjectModel : PageShapeCanvasObjectModel;

public class PageRectangularCanvasObjectModel : PageCanvasObjectModel
{
    public double Width { get; set; } = 0;
    public double Height { get; set; } = 0;
}

public abstract class PageShapeCanvasObjectModel : PageRectangularCanvasObjectModel
{
    /// <summary>
    /// Defaults to zero width, with a black stroke and a white fill.
    /// </summary>
    public float StrokeWidth { get; set; }
    public string StrokeHexColor { get; set; } = "#000000";
    public string FillHexColor { get; set; } = "#FFFFFF";
}

public class PageOvalCanvasObjectModel : PageShapeCanvasObjectModel;

public class PageFreeformCanvasObjectModel : PageShapeCanvasObjectModel
{
    /// <summary>
    /// Each inner list is one run of points, so one outline can hold several separate paths.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<LinePoint>> Outline { get; set; } = [];
}

public class PageCutCanvasObjectModel : PageShapeCanvasObjectModel
{
    public CutPageDrawing Drawing { get; set; } = CutPageDrawing.Nothing;
    public string MarkerHexColor { get; set; } = "#000000";
    public string ArrowHexColor { get; set; } = "#000000";
}

public class PageFreeformLineCanvasObjectModel : PageShapeCanvasObjectModel
{
    public IReadOnlyList<LinePoint> Path { get; set; } = [];
    public LineStyle LineStyle { get; set; }
    public ArrowHead StartArrowHead { get; set; }
    public ArrowHead EndArrowHead { get; set; }
}

public class PageLineCanvasObjectModel : PageShapeCanvasObjectModel
{
    /// <summary>
    /// Holds no points of its own, unlike the freeform line's point path. This line is described by
    /// the inherited box plus this PageLocation.
    /// </summary>
    public PageLocation StartCorner { get; set; }
    public LineStyle LineStyle { get; set; }
    public ArrowHead StartArrowHead { get; set; }
    public ArrowHead EndArrowHead { get; set; }
}

public class PageTextCanvasObjectModel : PageRectangularCanvasObjectModel
{
    /// <summary>
    /// Required, so a text object cannot be created without a typeface.
    /// </summary>
    public required TypefaceModel TypefaceModel { get; set; }
    public IEnumerable<Line> Lines { get; set; } = [];
    public double BaseLineY { get; set; }
    public double FontSize { get; set; } = 12.0;
    public string HexColor { get; set; } = "#000000";
}

/// <summary>
/// One laid-out line of text; Glyphs holds its characters in order, each with its own advance.
/// </summary>
public record struct Line(
    string Text,
    double Height,
    double Start,
    List<Character> Glyphs,
    double Baseline);

/// <summary>
/// Font and Glyphs are optional and IsPlain defaults to false, so a character may carry only its
/// text and advance.
/// </summary>
public record struct Character(
    string Text,
    double Advance,
    GlyphFont? Font = null,
    IReadOnlyList<ShapedGlyph>? Glyphs = null,
    bool IsPlain = false);

/// <summary>
/// One glyph from shaping: a 16-bit glyph Id as used in font glyph tables, plus its advance and its
/// x and y offsets.
/// </summary>
public record struct ShapedGlyph(
    ushort Id,
    double Advance,
    double OffsetX,
    double OffsetY);
