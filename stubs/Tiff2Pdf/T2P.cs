// Stands in for the Tiff2Pdf converter (not served by any registry): turns a one-strip CCITT Group 4 TIFF into a
// one-page PDF whose image keeps the fax data as it is, under the CCITTFaxDecode filter.
using System.Globalization;
using System.Text;
using BitMiracle.LibTiff.Classic;

namespace Tiff2Pdf;

public class T2P
{
    /// <summary>Where the PDF is written, through a Tiff opened on a <see cref="T2PStream"/> with this as client data.</summary>
    public Stream? m_outputfile;

    /// <summary>The resolution in pixels per inch used when the TIFF names none.</summary>
    public float m_pdf_defaultxres;
    public float m_pdf_defaultyres;

    /// <summary>True while write_pdf writes, so only the PDF reaches the output.</summary>
    internal bool m_writing;

    private long m_written;

    /// <summary>Writes the first image of <paramref name="input"/> as a PDF into <paramref name="output"/>.</summary>
    /// <exception cref="NotSupportedException">The image is not a one-strip, one-bit CCITT Group 4 image.</exception>
    public void write_pdf(Tiff input, Tiff output)
    {
        int width = input.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        int height = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        var compression = (Compression)input.GetFieldDefaulted(TiffTag.COMPRESSION)[0].ToInt();
        int bits = input.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt();
        if (compression != Compression.CCITTFAX4 || bits != 1 || input.NumberOfStrips() != 1)
            throw new NotSupportedException("Only a one-strip, one-bit CCITT Group 4 image can be converted.");

        var photometric = (Photometric)input.GetFieldDefaulted(TiffTag.PHOTOMETRIC)[0].ToInt();
        var fillOrder = (FillOrder)input.GetFieldDefaulted(TiffTag.FILLORDER)[0].ToInt();
        float xres = Resolution(input, TiffTag.XRESOLUTION, m_pdf_defaultxres);
        float yres = Resolution(input, TiffTag.YRESOLUTION, m_pdf_defaultyres);
        if (input.GetField(TiffTag.RESOLUTIONUNIT) is { } unit && (ResUnit)unit[0].ToInt() == ResUnit.CENTIMETER
            && input.GetField(TiffTag.XRESOLUTION) is not null)
        {
            xres *= 2.54f;
            yres *= 2.54f;
        }

        var data = new byte[input.RawStripSize(0)];
        int length = input.ReadRawStrip(0, data, 0, data.Length);
        if (length < 0)
            throw new IOException("The TIFF strip could not be read.");
        // PDF takes the coded bits most significant first.
        if (fillOrder == FillOrder.LSB2MSB)
            Tiff.ReverseBits(data, length);

        float pageWidth = width / xres * 72, pageHeight = height / yres * 72;
        string Number(float value) => value.ToString("0.####", CultureInfo.InvariantCulture);
        var content = $"q {Number(pageWidth)} 0 0 {Number(pageHeight)} 0 0 cm /Im1 Do Q\n";
        // CCITT codes white and black runs; BlackIs1 makes the decoded 1 bits black, which is what the TIFF's bits
        // mean when its photometric is min-is-black.
        var blackIs1 = photometric == Photometric.MINISBLACK ? " /BlackIs1 true" : "";

        m_written = 0;
        m_writing = true;
        try
        {
            var offsets = new long[6];
            Write(output, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            offsets[1] = Object(output, 1, "<< /Type /Catalog /Pages 2 0 R >>");
            offsets[2] = Object(output, 2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
            offsets[3] = Object(output, 3,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Number(pageWidth)} {Number(pageHeight)}] /Resources << /XObject << /Im1 5 0 R >> >> /Contents 4 0 R >>");
            offsets[4] = m_written;
            Write(output, $"4 0 obj\n<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream\nendobj\n");
            offsets[5] = m_written;
            Write(output, $"5 0 obj\n<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceGray /BitsPerComponent 1 " +
                          $"/Filter /CCITTFaxDecode /DecodeParms << /K -1 /Columns {width} /Rows {height}{blackIs1} >> /Length {length} >>\nstream\n");
            Write(output, data, length);
            Write(output, "\nendstream\nendobj\n");

            long xref = m_written;
            var table = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
            foreach (var offset in offsets.Skip(1))
                table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            table.Append($"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            Write(output, table.ToString());
        }
        finally
        {
            m_writing = false;
        }
    }

    private static float Resolution(Tiff input, TiffTag tag, float fallback) =>
        input.GetField(tag) is { } value && value[0].ToFloat() > 0 ? value[0].ToFloat() : fallback;

    private long Object(Tiff output, int number, string body)
    {
        long offset = m_written;
        Write(output, $"{number} 0 obj\n{body}\nendobj\n");
        return offset;
    }

    private void Write(Tiff output, string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        Write(output, bytes, bytes.Length);
    }

    private void Write(Tiff output, byte[] bytes, int count)
    {
        output.GetStream().Write(output.Clientdata(), bytes, 0, count);
        m_written += count;
    }
}
