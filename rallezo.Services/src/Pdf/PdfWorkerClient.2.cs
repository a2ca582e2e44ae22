/*
 * Client side of one PDF worker process. It pairs a pipe name with the process and, for each
 * request, opens a fresh named-pipe connection. It writes the serialised request as one line,
 * reads one response line back, and maps that line to a result or an exception.
 */
using rallezo.Services.Exceptions;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using rallezo.Shared.Serializer;
using System.IO.Pipes;
using System.Text;

namespace rallezo.Services.Pdf
{
    public class PdfWorkerClient(string pipeName, System.Diagnostics.Process process)
    {
        public string PipeName => pipeName;
        public System.Diagnostics.Process Process => process;

        public async Task<PDFResponse> SendCommandAsync(PDFRequest request)
        {
            using var pipeServer = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits at most 5000 milliseconds for the worker to accept the connection; a timeout
            // reaches the caller as an exception.
            await pipeServer.ConnectAsync(5000);
            // Both wrappers leave the pipe open, so closing them in finally does not close the
            // stream before the using statement disposes it.
            var writer = new StreamWriter(pipeServer, Encoding.UTF8, bufferSize: -1, leaveOpen: true);
            var reader = new StreamReader(pipeServer, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            try
            {
                var jsonRequest = PDFRequestSerializer.Serialize(request);
                await writer.WriteLineAsync(jsonRequest);
                await writer.FlushAsync(); // Ensure data is sent
                var jsonResponse = await reader.ReadLineAsync();
                if (jsonResponse is null)
                {
                    throw new InvalidOperationServiceException("ReceivedNullResponseFromWorker", []);
                }
                var response = PDFResponseSerializer.Deserialize(jsonResponse);
                if (response is RenderPageResponse renderResponse)
                {
                    return renderResponse;
                }
                else if (response is DeskewPageResponse deskewResponse)
                {
                    return deskewResponse;
                }
                else if (response is ErrorResponse errorResponse)
                {
                    // An error reported by the worker becomes an exception that carries the
                    // worker's message.
                    throw new InvalidOperationServiceException("ReceivedErrorResponseFromWorker", [errorResponse.ErrorMessage]);
                }
                // Any response other than render, deskew or error is rejected.
                throw new NotImplementedServiceException("ReceivedUnexpectedResponseType", []);
            }
            finally
            {
                writer.Close();
                reader.Close();
            }
        }
    }
}
