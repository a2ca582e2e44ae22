// Stands in for the Tiff2Pdf converter (not served by any registry): the TiffStream an output Tiff is opened on, whose
// client data is the T2P converting into it. It passes on only what T2P.write_pdf writes, so the TIFF header the
// output Tiff writes when it opens never reaches the PDF.
using BitMiracle.LibTiff.Classic;

namespace Tiff2Pdf;

public class T2PStream : TiffStream
{
    public override int Read(object clientData, byte[] buffer, int offset, int count) => 0;

    public override void Write(object clientData, byte[] buffer, int offset, int count)
    {
        var t2p = (T2P)clientData;
        if (t2p.m_writing && t2p.m_outputfile is { } output)
            output.Write(buffer, offset, count);
    }

    public override long Seek(object clientData, long offset, SeekOrigin origin)
    {
        var t2p = (T2P)clientData;
        return t2p.m_writing && t2p.m_outputfile is { CanSeek: true } output ? output.Seek(offset, origin) : offset;
    }

    // The output stream belongs to whoever set T2P.m_outputfile.
    public override void Close(object clientData)
    {
    }

    public override long Size(object clientData) => ((T2P)clientData).m_outputfile?.Length ?? 0;
}
