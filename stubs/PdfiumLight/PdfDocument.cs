// Stands in for the PdfiumLight library (not served by any registry): a PDF document held open in native pdfium, with
// the loading, page, font, tagging and saving members the program calls.
using System.Runtime.InteropServices;
using SkiaSharp;

namespace PdfiumLight;

public sealed unsafe class PdfDocument : IDisposable
{
    private const string TagMark = "ObjectTag";
    private const string TagKey = "Tag";

    private readonly Native.FileAccess* _access;
    private readonly Dictionary<string, nint> _fonts = new();
    private bool _disposed;

    internal nint Handle { get; }

    /// <summary>
    /// The tag given to each object added to the document's pages while it is set, or null for none.
    /// </summary>
    public string? ObjectTag { get; set; }

    /// <summary>
    /// Opens the PDF at <paramref name="path"/>, or, with <paramref name="create"/>, starts a new empty document (the
    /// path is then not read).
    /// </summary>
    /// <exception cref="FileNotFoundException">No file is at the path.</exception>
    /// <exception cref="PdfException">The file could not be read as a PDF, e.g. <see cref="PdfError.PasswordProtected"/>.</exception>
    public PdfDocument(string path, string? password = null, bool create = false)
    {
        Native.EnsureInitialised();
        lock (Native.Gate)
        {
            Handle = create
                ? Native.FPDF_CreateNewDocument()
                : Native.FPDF_LoadDocument(Native.Bytes(path), password is null ? null : Native.Bytes(password));
            if (Handle == 0)
            {
                var error = (int)Native.FPDF_GetLastError().Value;
                if (!create && error == Native.FPDF_ERR_FILE && !File.Exists(path))
                    throw new FileNotFoundException($"Could not find file '{path}'.", path);
                throw new PdfException((PdfError)error);
            }
        }
    }

    /// <summary>
    /// Opens the PDF read from <paramref name="stream"/>, which must be seekable and stay open as long as the document.
    /// </summary>
    public PdfDocument(Stream stream, string? password = null)
    {
        Native.EnsureInitialised();
        lock (Native.Gate)
        {
            _access = Native.NewFileAccess(stream);
            Handle = Native.FPDF_LoadCustomDocument(_access, password is null ? null : Native.Bytes(password));
            if (Handle == 0)
            {
                var error = (PdfError)(int)Native.FPDF_GetLastError().Value;
                Native.FreeFileAccess(_access);
                throw new PdfException(error);
            }
        }
    }

    /// <summary>True when the document is encrypted.</summary>
    public bool IsProtected
    {
        get
        {
            lock (Native.Gate)
                return Native.FPDF_GetSecurityHandlerRevision(Handle) != -1;
        }
    }

    public int PageCount()
    {
        lock (Native.Gate)
            return Native.FPDF_GetPageCount(Handle);
    }

    public PdfPage GetPage(int index)
    {
        lock (Native.Gate)
        {
            var page = Native.FPDF_LoadPage(Handle, index);
            return page == 0 ? throw new PdfException(PdfError.PageNotFound) : new PdfPage(this, page);
        }
    }

    /// <summary>The size of the page at <paramref name="index"/> in points, as it is shown (rotation included).</summary>
    public SKSize GetPageSize(int index)
    {
        lock (Native.Gate)
        {
            Native.FS_SIZEF size;
            if (Native.FPDF_GetPageSizeByIndexF(Handle, index, &size) == 0)
                throw new PdfException(PdfError.PageNotFound);
            return new SKSize(size.width, size.height);
        }
    }

    /// <summary>Inserts a blank page of the given size in points at <paramref name="index"/>.</summary>
    public PdfPage NewPage(int index, double width, double height)
    {
        lock (Native.Gate)
        {
            var page = Native.FPDFPage_New(Handle, index, width, height);
            return page == 0 ? throw new PdfException(PdfError.Unknown) : new PdfPage(this, page);
        }
    }

    /// <summary>Inserts a copy of the page at <paramref name="index"/> right after it.</summary>
    public void DuplicatePage(int index)
    {
        lock (Native.Gate)
        {
            int source = index;
            if (Native.FPDF_ImportPagesByIndex(Handle, Handle, &source, new CULong(1), index + 1) == 0)
                throw new PdfException(PdfError.PageNotFound);
        }
    }

    public void DeletePages(IEnumerable<int> indices)
    {
        lock (Native.Gate)
        {
            // From the last page down, so each index still names the page it named.
            foreach (var index in indices.Distinct().OrderDescending())
                Native.FPDFPage_Delete(Handle, index);
        }
    }

    /// <summary>
    /// Moves the pages at <paramref name="indices"/>, in that order, so that the first of them ends up at
    /// <paramref name="destination"/>.
    /// </summary>
    public void MovePages(IEnumerable<int> indices, int destination)
    {
        var pages = indices.ToArray();
        lock (Native.Gate)
            fixed (int* first = pages)
                if (Native.FPDF_MovePages(Handle, first, new CULong((nuint)pages.Length), destination) == 0)
                    throw new ArgumentException($"Pages {string.Join(", ", pages)} cannot be moved to {destination}.");
    }

    /// <summary>
    /// Inserts the pages of <paramref name="source"/> named by <paramref name="pageRange"/> (one-based, e.g. "1,3-5";
    /// empty for all) before the page at <paramref name="index"/>.
    /// </summary>
    public void InsertPagesFromPdf(PdfDocument source, string pageRange, int index)
    {
        lock (Native.Gate)
            if (Native.FPDF_ImportPages(Handle, source.Handle, string.IsNullOrEmpty(pageRange) ? null : Native.Bytes(pageRange), index) == 0)
                throw new PdfException(PdfError.PageNotFound);
    }

    /// <summary>The text of the entry <paramref name="tag"/> of the document's information dictionary, or null.</summary>
    public string? GetMetaText(string tag)
    {
        lock (Native.Gate)
        {
            var key = Native.Bytes(tag);
            var length = (int)Native.FPDF_GetMetaText(Handle, key, null, new CULong(0)).Value;
            if (length <= 2)
                return null;
            var buffer = new byte[length];
            fixed (byte* bytes = buffer)
                Native.FPDF_GetMetaText(Handle, key, bytes, new CULong((nuint)length));
            return Native.ReadWide(buffer, length);
        }
    }

    /// <summary>Writes the whole document, keeping its protection.</summary>
    public void Save(Stream stream)
    {
        lock (Native.Gate)
            if (!Native.SaveTo(Handle, stream, Native.FPDF_NO_INCREMENTAL))
                throw new IOException("The PDF document could not be saved.");
    }

    /// <summary>Writes the whole document without its password protection.</summary>
    public void SaveUnprotected(Stream stream)
    {
        lock (Native.Gate)
            if (!Native.SaveTo(Handle, stream, Native.FPDF_NO_INCREMENTAL | Native.FPDF_REMOVE_SECURITY))
                throw new IOException("The PDF document could not be saved.");
    }

    /// <summary>
    /// Wraps the page's present content in its own saved graphics state, so that what is added to the page later is
    /// drawn unaffected by it.
    /// </summary>
    public void IsolatePageContent(int pageIndex)
    {
        lock (Native.Gate)
        {
            var page = Native.FPDF_LoadPage(Handle, pageIndex);
            if (page == 0)
                throw new PdfException(PdfError.PageNotFound);
            // With neither a matrix nor a clip, this only brackets the content streams with q and Q; a page without
            // content has nothing to isolate.
            Native.FPDFPage_TransFormWithClip(page, null, null);
            Native.FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// The font <paramref name="fontData"/> gives, embedded once per <paramref name="key"/> as a composite TrueType
    /// font; zero when there is no data or it is no font.
    /// </summary>
    public nint LoadFont(string key, Func<byte[]?> fontData)
    {
        lock (Native.Gate)
        {
            if (_fonts.TryGetValue(key, out var loaded))
                return loaded;

            nint font = 0;
            if (fontData() is { Length: > 0 } data)
                fixed (byte* bytes = data)
                    font = Native.FPDFText_LoadFont(Handle, bytes, (uint)data.Length, Native.FPDF_FONT_TRUETYPE, 1);

            _fonts[key] = font;
            return font;
        }
    }

    /// <summary>A new text object in <paramref name="font"/> at <paramref name="size"/> points, for a page's AddText or AddGlyphs.</summary>
    public nint CreateTextObject(nint font, float size)
    {
        lock (Native.Gate)
            return Native.FPDFPageObj_CreateTextObj(Handle, font, size);
    }

    /// <summary>
    /// Puts the first page of <paramref name="source"/> in place of what the page at <paramref name="pageIndex"/>
    /// shows, keeping the page's tagged objects over it. The source page is fitted to the page as it is shown.
    /// False when the source has no page or its content could not be brought in.
    /// </summary>
    public bool ReplacePageKeepingTagged(int pageIndex, PdfDocument source)
    {
        lock (Native.Gate)
        {
            if (source.PageCount() == 0)
                return false;

            var sourceSize = source.GetPageSize(0);
            var xobject = Native.FPDF_NewXObjectFromPage(Handle, source.Handle, 0);
            if (xobject == 0)
                return false;

            try
            {
                var form = Native.FPDF_NewFormObjectFromXObject(xobject);
                if (form == 0)
                    return false;

                using var page = GetPage(pageIndex);
                var shown = page.ShownToPage(sourceSize.Width, sourceSize.Height);
                Native.FPDFPageObj_SetMatrix(form, &shown);

                foreach (var pageObject in page.Objects().Where(o => page.TagOf(o) is null).ToList())
                {
                    Native.FPDFPage_RemoveObject(page.Handle, pageObject);
                    Native.FPDFPageObj_Destroy(pageObject);
                }

                // First, so the tagged objects are drawn over it.
                Native.FPDFPage_InsertObjectAtIndex(page.Handle, form, 0);
                return Native.FPDFPage_GenerateContent(page.Handle) != 0;
            }
            finally
            {
                Native.FPDF_CloseXObject(xobject);
            }
        }
    }

    /// <summary>Marks <paramref name="pageObject"/> with <see cref="ObjectTag"/>, when one is set.</summary>
    internal void Tag(nint pageObject)
    {
        if (ObjectTag is null)
            return;
        var mark = Native.FPDFPageObj_AddMark(pageObject, Native.Bytes(TagMark));
        Native.FPDFPageObjMark_SetStringParam(Handle, pageObject, mark, Native.Bytes(TagKey), Native.Bytes(ObjectTag));
    }

    /// <summary>The tag an object was given, or null.</summary>
    internal static string? TagOf(nint pageObject)
    {
        var buffer = new byte[512];
        fixed (byte* bytes = buffer)
        {
            for (var index = 0; index < Native.FPDFPageObj_CountMarks(pageObject); index++)
            {
                var mark = Native.FPDFPageObj_GetMark(pageObject, new CULong((nuint)index));
                CULong length;
                if (mark == 0 || Native.FPDFPageObjMark_GetName(mark, bytes, new CULong((nuint)buffer.Length), &length) == 0
                    || Native.ReadWide(buffer, (int)length.Value) != TagMark)
                    continue;
                if (Native.FPDFPageObjMark_GetParamStringValue(mark, Native.Bytes(TagKey), bytes, new CULong((nuint)buffer.Length), &length) != 0)
                    return Native.ReadWide(buffer, (int)length.Value);
            }
        }

        return null;
    }

    public void Dispose()
    {
        lock (Native.Gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (var font in _fonts.Values.Where(f => f != 0))
                Native.FPDFFont_Close(font);
            Native.FPDF_CloseDocument(Handle);
            Native.FreeFileAccess(_access);
        }
    }
}
