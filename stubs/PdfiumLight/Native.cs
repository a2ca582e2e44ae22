// Stands in for the PdfiumLight library (not served by any registry): the native pdfium calls it is built on, from
// bblanchon.PDFium.Linux. pdfium is not thread-safe, so every call into it goes through Native.Gate.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumLight;

/// <summary>
/// Binds pdfium's C entry points from the native library "pdfium", and the static constructor calls
/// FPDF_InitLibrary once, on the first use of the class or when EnsureInitialised forces it to run.
/// Strings go in as NUL-terminated UTF-8 or UTF-16LE byte arrays, and ReadWide drops the two-byte
/// terminator that pdfium counts in the lengths it reports. Streams reach pdfium through callbacks
/// that get back a GCHandle to the stream, passed as the Param or Stream field: NewFileAccess holds
/// the handle until FreeFileAccess, and SaveTo holds it only for its FPDF_SaveAsCopy call. GetBlock
/// seeks and fills the whole block and WriteBlock writes it; each returns 1, or 0 when the stream
/// runs short or throws.
/// </summary>
internal static unsafe class Native
{
    private const string Lib = "pdfium";

    /// <summary>Taken around every use of pdfium.</summary>
    public static readonly object Gate = new();

    static Native() => FPDF_InitLibrary();

    /// <summary>Makes sure the library is initialised before the first call.</summary>
    public static void EnsureInitialised() => RuntimeHelpers.RunClassConstructor(typeof(Native).TypeHandle);

    public const int FPDF_ERR_FILE = 2;
    public const int FPDF_ERR_PASSWORD = 4;
    public const uint FPDF_NO_INCREMENTAL = 1 << 1;
    public const uint FPDF_REMOVE_SECURITY = 1 << 2;
    public const int FPDFBitmap_BGRA = 4;
    public const int FPDF_PAGEOBJ_TEXT = 1, FPDF_PAGEOBJ_PATH = 2, FPDF_PAGEOBJ_IMAGE = 3, FPDF_PAGEOBJ_FORM = 5;
    public const int FPDF_FILLMODE_NONE = 0, FPDF_FILLMODE_ALTERNATE = 1;
    public const int FPDF_LINEJOIN_ROUND = 1;
    public const int FPDF_FONT_TRUETYPE = 2;
    public const int FPDF_TEXTRENDERMODE_FILL_STROKE = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_MATRIX { public float a, b, c, d, e, f; }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_SIZEF { public float width, height; }

    /// <summary>FPDF_FILEACCESS: pdfium reads blocks through GetBlock, handing Param back.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileAccess
    {
        public CULong FileLen;
        public delegate* unmanaged[Cdecl]<nint, CULong, byte*, CULong, int> GetBlock;
        public nint Param;
    }

    /// <summary>FPDF_FILEWRITE followed by the handle of the stream written to.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileWrite
    {
        public int Version;
        public delegate* unmanaged[Cdecl]<FileWrite*, void*, CULong, int> WriteBlock;
        public nint Stream;
    }

    [DllImport(Lib)] public static extern void FPDF_InitLibrary();
    [DllImport(Lib)] public static extern CULong FPDF_GetLastError();
    [DllImport(Lib)] public static extern nint FPDF_LoadDocument(byte[] path, byte[]? password);
    [DllImport(Lib)] public static extern nint FPDF_LoadCustomDocument(FileAccess* access, byte[]? password);
    [DllImport(Lib)] public static extern nint FPDF_CreateNewDocument();
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(nint document);
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(nint document);
    [DllImport(Lib)] public static extern int FPDF_GetSecurityHandlerRevision(nint document);
    [DllImport(Lib)] public static extern CULong FPDF_GetMetaText(nint document, byte[] tag, byte* buffer, CULong length);
    [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndexF(nint document, int index, FS_SIZEF* size);
    [DllImport(Lib)] public static extern int FPDF_SaveAsCopy(nint document, FileWrite* write, CULong flags);
    [DllImport(Lib)] public static extern int FPDF_ImportPages(nint dest, nint source, byte[]? range, int index);
    [DllImport(Lib)] public static extern int FPDF_ImportPagesByIndex(nint dest, nint source, int* indices, CULong length, int index);
    [DllImport(Lib)] public static extern int FPDF_MovePages(nint document, int* indices, CULong length, int destination);
    [DllImport(Lib)] public static extern nint FPDF_NewXObjectFromPage(nint dest, nint source, int index);
    [DllImport(Lib)] public static extern void FPDF_CloseXObject(nint xobject);
    [DllImport(Lib)] public static extern nint FPDF_NewFormObjectFromXObject(nint xobject);

    [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] public static extern nint FPDFPage_New(nint document, int index, double width, double height);
    [DllImport(Lib)] public static extern void FPDFPage_Delete(nint document, int index);
    [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Lib)] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(Lib)] public static extern void FPDFPage_SetRotation(nint page, int rotation);
    [DllImport(Lib)] public static extern int FPDFPage_GetCropBox(nint page, float* left, float* bottom, float* right, float* top);
    [DllImport(Lib)] public static extern int FPDFPage_GetMediaBox(nint page, float* left, float* bottom, float* right, float* top);
    [DllImport(Lib)] public static extern void FPDFPage_SetCropBox(nint page, float left, float bottom, float right, float top);
    [DllImport(Lib)] public static extern int FPDFPage_TransFormWithClip(nint page, FS_MATRIX* matrix, void* clip);
    [DllImport(Lib)] public static extern int FPDFPage_Flatten(nint page, int flags);
    [DllImport(Lib)] public static extern int FPDFPage_GenerateContent(nint page);
    [DllImport(Lib)] public static extern int FPDF_DeviceToPage(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, double* pageX, double* pageY);

    [DllImport(Lib)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, void* firstScan, int stride);
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Lib)] public static extern int FPDFPage_CountObjects(nint page);
    [DllImport(Lib)] public static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport(Lib)] public static extern int FPDFPage_InsertObject(nint page, nint pageObject);
    [DllImport(Lib)] public static extern int FPDFPage_InsertObjectAtIndex(nint page, nint pageObject, nuint index);
    [DllImport(Lib)] public static extern int FPDFPage_RemoveObject(nint page, nint pageObject);
    [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(nint pageObject);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetType(nint pageObject);
    [DllImport(Lib)] public static extern void FPDFPageObj_Transform(nint pageObject, double a, double b, double c, double d, double e, double f);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetMatrix(nint pageObject, FS_MATRIX* matrix);
    [DllImport(Lib)] public static extern int FPDFPageObj_CountMarks(nint pageObject);
    [DllImport(Lib)] public static extern nint FPDFPageObj_GetMark(nint pageObject, CULong index);
    [DllImport(Lib)] public static extern nint FPDFPageObj_AddMark(nint pageObject, byte[] name);
    [DllImport(Lib)] public static extern int FPDFPageObjMark_GetName(nint mark, byte* buffer, CULong length, CULong* outLength);
    [DllImport(Lib)] public static extern int FPDFPageObjMark_GetParamStringValue(nint mark, byte[] key, byte* buffer, CULong length, CULong* outLength);
    [DllImport(Lib)] public static extern int FPDFPageObjMark_SetStringParam(nint document, nint pageObject, nint mark, byte[] key, byte[] value);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeColor(nint pageObject, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetFillColor(nint pageObject, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeWidth(nint pageObject, float width);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetLineJoin(nint pageObject, int join);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetDashArray(nint pageObject, float* dashes, nuint count, float phase);

    [DllImport(Lib)] public static extern nint FPDFPageObj_NewImageObj(nint document);
    [DllImport(Lib)] public static extern int FPDFImageObj_LoadJpegFileInline(nint* pages, int count, nint imageObject, FileAccess* access);
    [DllImport(Lib)] public static extern int FPDFImageObj_SetBitmap(nint* pages, int count, nint imageObject, nint bitmap);
    [DllImport(Lib)] public static extern int FPDFImageObj_GetImageFilterCount(nint imageObject);
    [DllImport(Lib)] public static extern CULong FPDFImageObj_GetImageFilter(nint imageObject, int index, byte* buffer, CULong length);
    [DllImport(Lib)] public static extern int FPDFImageObj_GetImagePixelSize(nint imageObject, uint* width, uint* height);

    [DllImport(Lib)] public static extern nint FPDFPageObj_CreateNewPath(float x, float y);
    [DllImport(Lib)] public static extern int FPDFPath_MoveTo(nint path, float x, float y);
    [DllImport(Lib)] public static extern int FPDFPath_LineTo(nint path, float x, float y);
    [DllImport(Lib)] public static extern int FPDFPath_BezierTo(nint path, float x1, float y1, float x2, float y2, float x3, float y3);
    [DllImport(Lib)] public static extern int FPDFPath_Close(nint path);
    [DllImport(Lib)] public static extern int FPDFPath_SetDrawMode(nint path, int fillMode, int stroke);

    [DllImport(Lib)] public static extern nint FPDFText_LoadFont(nint document, byte* data, uint size, int fontType, int cid);
    [DllImport(Lib)] public static extern void FPDFFont_Close(nint font);
    [DllImport(Lib)] public static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float size);
    [DllImport(Lib)] public static extern int FPDFText_SetText(nint textObject, byte[] text);
    [DllImport(Lib)] public static extern int FPDFText_SetCharcodes(nint textObject, uint* codes, nuint count);
    [DllImport(Lib)] public static extern int FPDFTextObj_SetTextRenderMode(nint textObject, int mode);

    /// <summary>A NUL-terminated byte string, as pdfium's FPDF_BYTESTRING.</summary>
    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text + "\0");

    /// <summary>A NUL-terminated UTF-16LE string, as pdfium's FPDF_WIDESTRING.</summary>
    public static byte[] Wide(string text) => Encoding.Unicode.GetBytes(text + "\0");

    /// <summary>Reads a UTF-16LE string pdfium writes into a buffer it sizes in bytes.</summary>
    public static string ReadWide(byte[] buffer, int bytes) =>
        Encoding.Unicode.GetString(buffer, 0, Math.Max(0, bytes - 2));

    /// <summary>A file access reading from <paramref name="stream"/>; free it with <see cref="FreeFileAccess"/>.</summary>
    public static FileAccess* NewFileAccess(Stream stream)
    {
        var access = (FileAccess*)NativeMemory.AllocZeroed((nuint)sizeof(FileAccess));
        access->FileLen = new CULong((nuint)stream.Length);
        access->GetBlock = &GetBlock;
        access->Param = GCHandle.ToIntPtr(GCHandle.Alloc(stream));
        return access;
    }

    public static void FreeFileAccess(FileAccess* access)
    {
        if (access == null)
            return;
        GCHandle.FromIntPtr(access->Param).Free();
        NativeMemory.Free(access);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetBlock(nint param, CULong position, byte* buffer, CULong size)
    {
        try
        {
            var stream = (Stream)GCHandle.FromIntPtr(param).Target!;
            stream.Position = (long)position.Value;
            var span = new Span<byte>(buffer, checked((int)size.Value));
            while (span.Length > 0)
            {
                int read = stream.Read(span);
                if (read == 0)
                    return 0;
                span = span[read..];
            }

            return 1;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Writes the document into <paramref name="stream"/> with pdfium's save flags.</summary>
    public static bool SaveTo(nint document, Stream stream, uint flags)
    {
        var handle = GCHandle.Alloc(stream);
        try
        {
            var write = new FileWrite { Version = 1, WriteBlock = &WriteBlock, Stream = GCHandle.ToIntPtr(handle) };
            return FPDF_SaveAsCopy(document, &write, new CULong(flags)) != 0;
        }
        finally
        {
            handle.Free();
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int WriteBlock(FileWrite* self, void* data, CULong size)
    {
        try
        {
            var stream = (Stream)GCHandle.FromIntPtr(self->Stream).Target!;
            stream.Write(new ReadOnlySpan<byte>(data, checked((int)size.Value)));
            return 1;
        }
        catch
        {
            return 0;
        }
    }
}
