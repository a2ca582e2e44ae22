/*
 * Answers requests that arrive as JSON lines on a duplex stream. Each line is parsed into a
 * request and passed to the caller's handler, and the reply is written back as one line. The
 * reader and the writer share the stream but leave it open for the caller to dispose. Parse and
 * handler failures become error replies instead of ending the loop, while end of stream or an
 * IOException on read stops it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using rallezo.Shared.Serializer;

namespace rallezo.Shared;

/// <summary>
/// Serves one side of the pipe protocol: it reads serialized <see cref="PDFRequest"/> objects off a stream,
/// hands them to a handler, and writes back a serialized <see cref="PDFResponse"/> for each. The transport is a
/// duplex <see cref="Stream"/>.
/// </summary>
public static class WorkerConnection
{
    /// <summary>
    /// Runs the request/response loop on <paramref name="pipe"/> until the stream ends, calling
    /// <paramref name="handle"/> for each request in turn and writing its reply as a single JSON line.
    /// <para>
    /// A request that fails to parse, or whose handler throws, is answered with an <see cref="ErrorResponse"/>
    /// carrying the request's file path when one is known. Failures other than a missing file are reported through
    /// <paramref name="report"/>, and the loop carries on with the next request.
    /// </para>
    /// </summary>
    public static async Task ServeAsync(Stream pipe, Func<PDFRequest, Task<PDFResponse>> handle, Action<Exception> report)
    {
        using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        // The writer is kept out of a using block so that its disposal can be guarded in the
        // finally. A bufferSize of -1 selects the default buffer, and leaveOpen keeps the pipe
        // alive after disposal.
        var writer = new StreamWriter(pipe, Encoding.UTF8, bufferSize: -1, leaveOpen: true);

        try
        {
            string? jsonRequest;
            while (true)
            {
                try { jsonRequest = await reader.ReadLineAsync(); }
                catch (IOException) { break; } // the peer hung up
                // A null line means the peer closed its end of the stream.
                if (jsonRequest is null) break;

                // This is declared outside the try so the catch can still attribute a file path
                // when the handler throws, and it stays null when parsing fails.
                PDFRequest? request = null;
                PDFResponse response;
                try
                {
                    request = PDFRequestSerializer.Deserialize(jsonRequest);
                    response = await handle(request);
                }
                catch (Exception ex)
                {
                    if (!ErrorResponse.IsFileNotFound(ex))
                        report(ex);
                    // For example, a line with an unknown command throws in Deserialize, so the
                    // request is still null and the reply carries no path.
                    response = ErrorResponse.For(ex, FilePathOf(request));
                }

                try
                {
                    await writer.WriteLineAsync(PDFResponseSerializer.Serialize(response));
                    // The peer waits for each answer, so without a flush the reply could sit in
                    // the writer's buffer.
                    await writer.FlushAsync();
                }
                catch (IOException)
                {
                    // the peer hung up between the read and this reply
                }
            }
        }
        finally
        {
            // Disposing flushes any buffered text, which can throw if the peer has already gone.
            try { writer.Dispose(); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Pulls a request's source file path for an <see cref="ErrorResponse"/>, or <c>null</c> for a request that
    /// has none (e.g. one that could not be deserialised at all).
    /// </summary>
    public static string? FilePathOf(PDFRequest? request) => request switch
    {
        RenderPageRequest r => r.FilePath,
        DeskewPageRequest d => d.FilePath,
        _ => null
    };
}
