using System.IO;
using BitMiracle.LibTiff.Classic;

namespace rallezoPdfWorker;

/// <summary>
/// Lets LibTiff read and write the stream it is made with, whatever client data the Tiff was opened with.
/// </summary>
public class MemoryStreamTiffStream(Stream stream) : TiffStream
{
    public override int Read(object clientData, byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);

    public override void Write(object clientData, byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);

    public override long Seek(object clientData, long offset, SeekOrigin origin) => stream.Seek(offset, origin);

    // The stream belongs to the caller, which disposes it.
    public override void Close(object clientData)
    {
    }

    public override long Size(object clientData) => stream.Length;
}
