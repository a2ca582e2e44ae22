// Stands in for the PdfiumLight library (not served by any registry): one loaded page of a PdfDocument, rendered to
// SkiaSharp bitmaps and edited through native pdfium, with the members the program calls.
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

namespace PdfiumLight;

public sealed unsafe class PdfPage : IDisposable
{
    private const double BezierCircle = 0.5522847498;

    private readonly PdfDocument _document;
    private bool _disposed;

    internal nint Handle { get; }

    internal PdfPage(PdfDocument document, nint handle)
    {
        _document = document;
        Handle = handle;
    }

    /// <summary>The width of the page in points, as it is shown.</summary>
    public double Width
    {
        get
        {
            lock (Native.Gate)
                return Native.FPDF_GetPageWidthF(Handle);
        }
    }

    /// <summary>The height of the page in points, as it is shown.</summary>
    public double Height
    {
        get
        {
            lock (Native.Gate)
                return Native.FPDF_GetPageHeightF(Handle);
        }
    }

    /// <summary>The whole page in a bitmap of <paramref name="width"/> by <paramref name="height"/> pixels.</summary>
    public SKBitmap RenderSkia(int width, int height, PdfRenderFlags flags) =>
        Render(width, height, 0, 0, width, height, 0, flags);

    /// <summary>
    /// The whole page at <paramref name="dpi"/>: with <see cref="PdfRenderFlags.CorrectFromDpi"/> its size in points
    /// becomes pixels at that DPI, without it one pixel a point.
    /// </summary>
    public SKBitmap RenderSkia(int dpi, PdfRenderFlags flags)
    {
        var scale = flags.HasFlag(PdfRenderFlags.CorrectFromDpi) ? dpi / 72d : 1;
        int width = (int)Math.Round(Width * scale), height = (int)Math.Round(Height * scale);
        return Render(width, height, 0, 0, width, height, 0, flags);
    }

    /// <summary>
    /// The page at <paramref name="dpiX"/> by <paramref name="dpiY"/>, <paramref name="width"/> and
    /// <paramref name="height"/> being percentages of its size there (100 for the whole page).
    /// </summary>
    public SKBitmap RenderSkia(int width, int height, float dpiX, float dpiY, PdfRotation rotate, PdfRenderFlags flags)
    {
        int pixelsWide = (int)Math.Round(width / 100d * Width * dpiX / 72);
        int pixelsHigh = (int)Math.Round(height / 100d * Height * dpiY / 72);
        return Render(pixelsWide, pixelsHigh, 0, 0, pixelsWide, pixelsHigh, (int)rotate, flags);
    }

    /// <summary>
    /// The part <paramref name="clipX"/>, <paramref name="clipY"/>, <paramref name="clipWidth"/> by
    /// <paramref name="clipHeight"/> pixels of the page rendered at <paramref name="width"/> by <paramref name="height"/>.
    /// </summary>
    public SKBitmap RenderSkia(int width, int height, int clipX, int clipY, int clipWidth, int clipHeight) =>
        Render(width, height, clipX, clipY, clipWidth, clipHeight, 0, 0);

    private SKBitmap Render(int width, int height, int clipX, int clipY, int clipWidth, int clipHeight, int rotate, PdfRenderFlags flags)
    {
        if (clipWidth <= 0 || clipHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(clipWidth), "A render needs at least one pixel each way.");
        if ((long)clipWidth * clipHeight * 4 > int.MaxValue)
            throw new BitmapTooLargeException(clipWidth, clipHeight);

        var bitmap = new SKBitmap();
        if (!bitmap.TryAllocPixels(new SKImageInfo(clipWidth, clipHeight, SKColorType.Bgra8888, SKAlphaType.Premul)))
        {
            bitmap.Dispose();
            throw new BitmapNotMadeException(clipWidth, clipHeight);
        }

        lock (Native.Gate)
        {
            var target = Native.FPDFBitmap_CreateEx(clipWidth, clipHeight, Native.FPDFBitmap_BGRA, (void*)bitmap.GetPixels(), bitmap.RowBytes);
            if (target == 0)
            {
                bitmap.Dispose();
                throw new BitmapNotMadeException(clipWidth, clipHeight);
            }

            Native.FPDFBitmap_FillRect(target, 0, 0, clipWidth, clipHeight, 0xFFFFFFFF);
            Native.FPDF_RenderPageBitmap(target, Handle, -clipX, -clipY, width, height, rotate, (int)(flags & ~PdfRenderFlags.CorrectFromDpi));
            Native.FPDFBitmap_Destroy(target);
        }

        bitmap.NotifyPixelsChanged();
        return bitmap;
    }

    /// <summary>
    /// Merges the page's annotations and form fields into its content; the page must be fetched again to see it.
    /// Returns pdfium's result: 0 failed, 1 done, 2 nothing to do.
    /// </summary>
    public int FlattenPage(FlatFlags flags = FlatFlags.Normal)
    {
        lock (Native.Gate)
            return Native.FPDFPage_Flatten(Handle, (int)flags);
    }

    /// <summary>How the page's largest image is coded.</summary>
    public ImageEncoding GetMainImageEncoding()
    {
        lock (Native.Gate)
        {
            nint largest = 0;
            long largestArea = -1;
            foreach (var pageObject in Objects().Where(o => Native.FPDFPageObj_GetType(o) == Native.FPDF_PAGEOBJ_IMAGE))
            {
                uint width, height;
                if (Native.FPDFImageObj_GetImagePixelSize(pageObject, &width, &height) != 0 && (long)width * height > largestArea)
                    (largest, largestArea) = (pageObject, (long)width * height);
            }

            if (largest == 0)
                return ImageEncoding.None;

            var buffer = new byte[64];
            fixed (byte* bytes = buffer)
            {
                for (var index = 0; index < Native.FPDFImageObj_GetImageFilterCount(largest); index++)
                {
                    var length = (int)Native.FPDFImageObj_GetImageFilter(largest, index, bytes, new CULong((nuint)buffer.Length)).Value;
                    if (length > 0 && length <= buffer.Length && Encoding.ASCII.GetString(buffer, 0, length - 1) == "CCITTFaxDecode")
                        return ImageEncoding.Fax;
                }
            }

            return ImageEncoding.Other;
        }
    }

    /// <summary>The size <paramref name="width"/> by <paramref name="height"/> scaled, keeping its shape, to the largest that fits the page.</summary>
    public (double Width, double Height) FitToPage(double width, double height)
    {
        var scale = Math.Min(Width / width, Height / height);
        return (width * scale, height * scale);
    }

    /// <summary>Draws <paramref name="bitmap"/> into the box with its lower left corner at <paramref name="x"/>, <paramref name="y"/>.</summary>
    public void AddImage(SKBitmap bitmap, double x, double y, double width, double height)
    {
        using var bgra = bitmap.ColorType == SKColorType.Bgra8888 ? null : bitmap.Copy(SKColorType.Bgra8888);
        var source = bgra ?? bitmap;

        lock (Native.Gate)
        {
            var image = Native.FPDFPageObj_NewImageObj(_document.Handle);
            var pixels = Native.FPDFBitmap_CreateEx(source.Width, source.Height, Native.FPDFBitmap_BGRA, (void*)source.GetPixels(), source.RowBytes);
            var page = Handle;
            var set = Native.FPDFImageObj_SetBitmap(&page, 1, image, pixels) != 0;
            Native.FPDFBitmap_Destroy(pixels);
            if (!set)
            {
                Native.FPDFPageObj_Destroy(image);
                throw new PdfException(PdfError.Unknown);
            }

            Place(image, x, y, width, height);
        }
    }

    /// <summary>
    /// Draws the image read from <paramref name="imageStream"/> into the box with its lower left corner at
    /// <paramref name="x"/>, <paramref name="y"/>; a JPEG keeps its own coding, other images are decoded first.
    /// </summary>
    public void AddImage(Stream imageStream, double x, double y, double width, double height)
    {
        using var data = new MemoryStream();
        imageStream.CopyTo(data);
        var bytes = data.GetBuffer();
        if (data.Length < 2 || bytes[0] != 0xFF || bytes[1] != 0xD8)
        {
            data.Position = 0;
            using var bitmap = SKBitmap.Decode(data) ?? throw new ArgumentException("The stream holds no image this can read.", nameof(imageStream));
            AddImage(bitmap, x, y, width, height);
            return;
        }

        data.Position = 0;
        lock (Native.Gate)
        {
            var image = Native.FPDFPageObj_NewImageObj(_document.Handle);
            var access = Native.NewFileAccess(data);
            var page = Handle;
            var loaded = Native.FPDFImageObj_LoadJpegFileInline(&page, 1, image, access) != 0;
            Native.FreeFileAccess(access);
            if (!loaded)
            {
                Native.FPDFPageObj_Destroy(image);
                throw new ArgumentException("The JPEG image could not be read.", nameof(imageStream));
            }

            Place(image, x, y, width, height);
        }
    }

    private void Place(nint image, double x, double y, double width, double height)
    {
        var matrix = new Native.FS_MATRIX { a = (float)width, d = (float)height, e = (float)x, f = (float)y };
        Native.FPDFPageObj_SetMatrix(image, &matrix);
        Insert(image);
        Native.FPDFPage_GenerateContent(Handle);
    }

    /// <summary>The page's crop box, or null when it has none.</summary>
    public PdfRectangle? GetCropBox()
    {
        lock (Native.Gate)
        {
            float left, bottom, right, top;
            return Native.FPDFPage_GetCropBox(Handle, &left, &bottom, &right, &top) != 0
                ? new PdfRectangle(left, top, right, bottom)
                : null;
        }
    }

    /// <summary>The page's media box; a page without one is taken to start at the origin with its own size.</summary>
    public PdfRectangle GetMediaBox()
    {
        lock (Native.Gate)
        {
            float left, bottom, right, top;
            return Native.FPDFPage_GetMediaBox(Handle, &left, &bottom, &right, &top) != 0
                ? new PdfRectangle(left, top, right, bottom)
                : new PdfRectangle(0, (float)Height, (float)Width, 0);
        }
    }

    /// <summary>The page's rotation in clockwise quarter turns, 0 to 3.</summary>
    public int GetRotation()
    {
        lock (Native.Gate)
            return Native.FPDFPage_GetRotation(Handle);
    }

    /// <summary>Sets the page's rotation in clockwise quarter turns, 0 to 3.</summary>
    public void RotatePage(int rotation)
    {
        lock (Native.Gate)
            Native.FPDFPage_SetRotation(Handle, rotation);
    }

    /// <summary>
    /// Crops the page to the box <paramref name="left"/>, <paramref name="top"/>, <paramref name="width"/> by
    /// <paramref name="height"/>, given in pixels of a render of the page as shown at <paramref name="renderWidth"/>
    /// by <paramref name="renderHeight"/>.
    /// </summary>
    public void CropPage(double left, double top, double width, double height, double renderWidth, double renderHeight)
    {
        lock (Native.Gate)
        {
            double pageWidth = Width, pageHeight = Height;
            var shown = ShownToPage(pageWidth, pageHeight);
            // Pixels from the top left become points from the bottom left of the page as shown.
            var (x1, y1) = Apply(shown, left / renderWidth * pageWidth, pageHeight - top / renderHeight * pageHeight);
            var (x2, y2) = Apply(shown, (left + width) / renderWidth * pageWidth, pageHeight - (top + height) / renderHeight * pageHeight);
            Native.FPDFPage_SetCropBox(Handle, (float)Math.Min(x1, x2), (float)Math.Min(y1, y2), (float)Math.Max(x1, x2), (float)Math.Max(y1, y2));
        }
    }

    /// <summary>Shows the whole media box again.</summary>
    public void UnCropPage()
    {
        var media = GetMediaBox();
        lock (Native.Gate)
            Native.FPDFPage_SetCropBox(Handle, media.Left, media.Bottom, media.Right, media.Top);
    }

    /// <summary>
    /// Turns every untagged object of the page clockwise by <paramref name="angle"/> degrees (as the page is shown)
    /// about the page's centre, leaving tagged objects where they are. False, with nothing changed, when the page
    /// holds an object whose content pdfium cannot write back (e.g. a shading).
    /// </summary>
    public bool RotateUntaggedContent(double angle)
    {
        lock (Native.Gate)
        {
            var untagged = Objects().Where(o => PdfDocument.TagOf(o) is null).ToList();
            if (untagged.Any(o => Native.FPDFPageObj_GetType(o) is not (Native.FPDF_PAGEOBJ_TEXT or Native.FPDF_PAGEOBJ_PATH
                    or Native.FPDF_PAGEOBJ_IMAGE or Native.FPDF_PAGEOBJ_FORM)))
                return false;

            var box = ShownBox();
            double cx = (box.Left + box.Right) / 2, cy = (box.Bottom + box.Top) / 2;
            // PDF space runs y up, so a clockwise turn is a negative angle there.
            var radians = -angle * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            foreach (var pageObject in untagged)
                Native.FPDFPageObj_Transform(pageObject, cos, sin, -sin, cos, cx - cos * cx + sin * cy, cy - sin * cx - cos * cy);

            return Native.FPDFPage_GenerateContent(Handle) != 0;
        }
    }

    /// <summary>The tags the page's objects carry, one for each tagged object.</summary>
    public IEnumerable<string> GetObjectTags()
    {
        lock (Native.Gate)
            return Objects().Select(PdfDocument.TagOf).OfType<string>().ToList();
    }

    /// <summary>Removes every object tagged with one of <paramref name="tags"/>.</summary>
    public void RemoveTaggedObjects(IReadOnlySet<string> tags)
    {
        lock (Native.Gate)
        {
            var removed = Objects().Where(o => PdfDocument.TagOf(o) is { } tag && tags.Contains(tag)).ToList();
            foreach (var pageObject in removed)
            {
                Native.FPDFPage_RemoveObject(Handle, pageObject);
                Native.FPDFPageObj_Destroy(pageObject);
            }

            if (removed.Count > 0)
                Native.FPDFPage_GenerateContent(Handle);
        }
    }

    /// <summary>Writes the objects added by AddText and AddGlyphs into the page's content.</summary>
    public void GenerateContent()
    {
        lock (Native.Gate)
            Native.FPDFPage_GenerateContent(Handle);
    }

    /// <summary>
    /// Sets <paramref name="text"/> in the text object (from the document's CreateTextObject) with its baseline
    /// starting at <paramref name="position"/>; written by <see cref="GenerateContent"/>.
    /// </summary>
    public void AddText(nint textObject, string text, SKPoint position, SKColor color)
    {
        lock (Native.Gate)
        {
            Native.FPDFText_SetText(textObject, Native.Wide(text));
            Native.FPDFPageObj_SetFillColor(textObject, color.Red, color.Green, color.Blue, color.Alpha);
            Native.FPDFPageObj_Transform(textObject, 1, 0, 0, 1, position.X, position.Y);
            Insert(textObject);
        }
    }

    /// <summary>
    /// Sets the glyphs <paramref name="glyphIds"/> of the object's font in the text object, standing for
    /// <paramref name="text"/>, slanted by <paramref name="slant"/> and outlined <paramref name="embolden"/> wide to
    /// look bold; written by <see cref="GenerateContent"/>.
    /// </summary>
    public void AddGlyphs(nint textObject, uint[] glyphIds, string text, SKPoint position, SKColor color, float slant, float embolden)
    {
        lock (Native.Gate)
        {
            fixed (uint* codes = glyphIds)
                Native.FPDFText_SetCharcodes(textObject, codes, (nuint)glyphIds.Length);
            Native.FPDFPageObj_SetFillColor(textObject, color.Red, color.Green, color.Blue, color.Alpha);
            if (embolden > 0)
            {
                Native.FPDFTextObj_SetTextRenderMode(textObject, Native.FPDF_TEXTRENDERMODE_FILL_STROKE);
                Native.FPDFPageObj_SetStrokeColor(textObject, color.Red, color.Green, color.Blue, color.Alpha);
                Native.FPDFPageObj_SetStrokeWidth(textObject, embolden);
            }

            // Text a reader copies: a PDF text string only holds it in PDFDocEncoding here, so other text relies on
            // the font's own character map.
            if (text.Length > 0 && text.All(c => c is > '\0' and <= '\u00FF'))
            {
                var span = Native.FPDFPageObj_AddMark(textObject, Native.Bytes("Span"));
                Native.FPDFPageObjMark_SetStringParam(_document.Handle, textObject, span, Native.Bytes("ActualText"),
                    [.. Encoding.Latin1.GetBytes(text), 0]);
            }

            Native.FPDFPageObj_Transform(textObject, 1, 0, slant, 1, position.X, position.Y);
            Insert(textObject);
        }
    }

    /// <summary>A rectangle with its lower left corner at <paramref name="x"/>, <paramref name="y"/>.</summary>
    public void AddRectangle(float x, float y, float width, float height, float strokeWidth, SKColor strokeColor, SKColor fillColor)
    {
        lock (Native.Gate)
        {
            var path = Native.FPDFPageObj_CreateNewPath(x, y);
            Native.FPDFPath_LineTo(path, x + width, y);
            Native.FPDFPath_LineTo(path, x + width, y + height);
            Native.FPDFPath_LineTo(path, x, y + height);
            Native.FPDFPath_Close(path);
            AddShape(path, strokeWidth, strokeColor, fillColor, Native.FPDF_FILLMODE_ALTERNATE);
        }
    }

    /// <summary>The ellipse filling the box with its lower left corner at <paramref name="x"/>, <paramref name="y"/>.</summary>
    public void AddEllipse(float x, float y, float width, float height, float strokeWidth, SKColor strokeColor, SKColor fillColor)
    {
        lock (Native.Gate)
        {
            float rx = width / 2, ry = height / 2, cx = x + rx, cy = y + ry;
            float kx = (float)(rx * BezierCircle), ky = (float)(ry * BezierCircle);
            var path = Native.FPDFPageObj_CreateNewPath(cx + rx, cy);
            Native.FPDFPath_BezierTo(path, cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry);
            Native.FPDFPath_BezierTo(path, cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy);
            Native.FPDFPath_BezierTo(path, cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry);
            Native.FPDFPath_BezierTo(path, cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy);
            Native.FPDFPath_Close(path);
            AddShape(path, strokeWidth, strokeColor, fillColor, Native.FPDF_FILLMODE_ALTERNATE);
        }
    }

    /// <summary>Closed rings of points placed from <paramref name="x"/>, <paramref name="y"/>, filled even-odd.</summary>
    public void AddOutline(float x, float y, IReadOnlyList<IReadOnlyList<SKPoint>> rings, float strokeWidth, SKColor strokeColor, SKColor fillColor)
    {
        lock (Native.Gate)
        {
            var drawn = rings.Where(r => r.Count > 0).ToList();
            if (drawn.Count == 0)
                return;

            var path = Native.FPDFPageObj_CreateNewPath(x + drawn[0][0].X, y + drawn[0][0].Y);
            foreach (var ring in drawn)
            {
                if (ring != drawn[0])
                    Native.FPDFPath_MoveTo(path, x + ring[0].X, y + ring[0].Y);
                foreach (var point in ring.Skip(1))
                    Native.FPDFPath_LineTo(path, x + point.X, y + point.Y);
                Native.FPDFPath_Close(path);
            }

            AddShape(path, strokeWidth, strokeColor, fillColor, Native.FPDF_FILLMODE_ALTERNATE);
        }
    }

    /// <summary>
    /// A line through <paramref name="points"/> placed from <paramref name="x"/>, <paramref name="y"/>: stroked with
    /// <paramref name="dashes"/> and, with <paramref name="roundJoins"/>, rounded corners; or, when
    /// <paramref name="filled"/>, closed and filled instead.
    /// </summary>
    public void AddPath(float x, float y, IReadOnlyList<SKPoint> points, bool filled, float strokeWidth, SKColor color,
        float[]? dashes = null, bool roundJoins = false)
    {
        if (points.Count == 0)
            return;

        lock (Native.Gate)
        {
            var path = Native.FPDFPageObj_CreateNewPath(x + points[0].X, y + points[0].Y);
            foreach (var point in points.Skip(1))
                Native.FPDFPath_LineTo(path, x + point.X, y + point.Y);

            if (filled)
            {
                Native.FPDFPath_Close(path);
                AddShape(path, 0, SKColors.Transparent, color, Native.FPDF_FILLMODE_ALTERNATE);
                return;
            }

            if (dashes is { Length: > 0 })
                fixed (float* dash = dashes)
                    Native.FPDFPageObj_SetDashArray(path, dash, (nuint)dashes.Length, 0);
            if (roundJoins)
                Native.FPDFPageObj_SetLineJoin(path, Native.FPDF_LINEJOIN_ROUND);
            AddShape(path, strokeWidth, color, SKColors.Transparent, Native.FPDF_FILLMODE_NONE);
        }
    }

    /// <summary>Strokes and fills a path as far as its width and colours show anything, and adds it.</summary>
    private void AddShape(nint path, float strokeWidth, SKColor strokeColor, SKColor fillColor, int fillMode)
    {
        bool stroke = strokeWidth > 0 && strokeColor.Alpha > 0, fill = fillColor.Alpha > 0;
        if (!stroke && !fill)
        {
            Native.FPDFPageObj_Destroy(path);
            return;
        }

        if (stroke)
        {
            Native.FPDFPageObj_SetStrokeColor(path, strokeColor.Red, strokeColor.Green, strokeColor.Blue, strokeColor.Alpha);
            Native.FPDFPageObj_SetStrokeWidth(path, strokeWidth);
        }

        if (fill)
            Native.FPDFPageObj_SetFillColor(path, fillColor.Red, fillColor.Green, fillColor.Blue, fillColor.Alpha);

        Native.FPDFPath_SetDrawMode(path, fill ? fillMode : Native.FPDF_FILLMODE_NONE, stroke ? 1 : 0);
        Insert(path);
        Native.FPDFPage_GenerateContent(Handle);
    }

    private void Insert(nint pageObject)
    {
        _document.Tag(pageObject);
        Native.FPDFPage_InsertObject(Handle, pageObject);
    }

    internal IEnumerable<nint> Objects()
    {
        var count = Native.FPDFPage_CountObjects(Handle);
        for (var index = 0; index < count; index++)
            yield return Native.FPDFPage_GetObject(Handle, index);
    }

    internal string? TagOf(nint pageObject) => PdfDocument.TagOf(pageObject);

    /// <summary>The box the page shows: its crop box, or without one its media box, left below right and bottom below top.</summary>
    private PdfRectangle ShownBox()
    {
        var box = GetCropBox() ?? GetMediaBox();
        return new PdfRectangle(Math.Min(box.Left, box.Right), Math.Max(box.Top, box.Bottom), Math.Max(box.Left, box.Right), Math.Min(box.Top, box.Bottom));
    }

    /// <summary>
    /// The matrix taking a box of <paramref name="width"/> by <paramref name="height"/> points, y up, onto the page as
    /// it is shown, its rotation included.
    /// </summary>
    internal Native.FS_MATRIX ShownToPage(double width, double height)
    {
        var box = ShownBox();
        var (l, b, r, t) = (box.Left, box.Bottom, box.Right, box.Top);
        var turns = ((GetRotation() % 4) + 4) % 4;
        float sx = (float)((turns % 2 == 0 ? r - l : t - b) / width), sy = (float)((turns % 2 == 0 ? t - b : r - l) / height);
        return turns switch
        {
            1 => new Native.FS_MATRIX { b = sx, c = -sy, e = r, f = b },
            2 => new Native.FS_MATRIX { a = -sx, d = -sy, e = r, f = t },
            3 => new Native.FS_MATRIX { b = -sx, c = sy, e = l, f = t },
            _ => new Native.FS_MATRIX { a = sx, d = sy, e = l, f = b }
        };
    }

    private static (double X, double Y) Apply(Native.FS_MATRIX m, double u, double v) =>
        (m.a * u + m.c * v + m.e, m.b * u + m.d * v + m.f);

    public void Dispose()
    {
        lock (Native.Gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            Native.FPDF_ClosePage(Handle);
        }
    }
}
