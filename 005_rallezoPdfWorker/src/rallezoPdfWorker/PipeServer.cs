using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using rallezo.Shared.Serializer;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using Sentry;

namespace rallezoPdfWorker;

/// <summary>
/// Serves one client at a time, one request per connection, over a named pipe.
/// </summary>
public static class PipeServer
{
    public static Action<SentryOptions> SentryOptions = (options) =>
    {
        // Error reports go to the monitoring service; personal data is not sent.
        options.Dsn = "https://examplePublicKey@o0.ingest.sentry.example/0";
        options.Debug = false;
        options.AutoSessionTracking = true;
        options.SendDefaultPii = false;
        options.DefaultTags.Add("process", "rallezoPdfWorker.exe");
        options.Release = ApplicationVersion.GetMsixPackageVersion().ToString();
    };

    public static async Task RunServer(string pipeName)
    {
        var sentry = SentrySdk.Init(SentryOptions);

        try
        {
            // Loops forever, creating a fresh single-instance pipe for each connection; only an
            // exception outside the per-request handler ends it.
            while (true)
            {
                using var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                Console.WriteLine("Waiting for client connection...");
                await pipeServer.WaitForConnectionAsync();
                Console.WriteLine("Client connected.");

                // leaveOpen is true so closing the reader and writer does not dispose the pipe
                // before Disconnect.
                var reader = new StreamReader(pipeServer, Encoding.UTF8, true, -1, true);
                var writer = new StreamWriter(pipeServer, Encoding.UTF8, -1, true);

                try
                {
                    // The request is one JSON line; a closed connection with no line counts as an
                    // error.
                    string jsonRequest = await reader.ReadLineAsync() ?? throw new Exception("Request is null");

                    Console.WriteLine("Received request: " + jsonRequest);
                                         
                    var request = PDFRequestSerializer.Deserialize(jsonRequest);

                    switch (request)
                    {
                        case RenderPageRequest renderRequest:

                            byte[] imageData = await PDFRenderer.RenderPdfPageAsync(renderRequest.FilePath, renderRequest.PageIndex, renderRequest.Scale, renderRequest.RenderAnnotations);

                            var response = new RenderPageResponse();
                            response.ImageData = imageData;

                            string jsonResponse = PDFResponseSerializer.Serialize(response);

                            await writer.WriteLineAsync(jsonResponse);
                            await writer.FlushAsync();

                            Console.WriteLine("Sent response.");

                            break;
                        case DeskewPageRequest deskewPageRequest:

                            var deskewResponse = await PDFRenderer.DeskewPdfPageAsync(deskewPageRequest.FilePath, deskewPageRequest.PageIndex);

                            jsonResponse = PDFResponseSerializer.Serialize(deskewResponse);

                            await writer.WriteLineAsync(jsonResponse);
                            await writer.FlushAsync();

                            Console.WriteLine("Sent response.");

                            break;
                        default:
                            throw new NotImplementedException("Handling for this PDF command has not yet been implemented.");
                    }
                }
                catch (Exception ex)
                {
                    SentrySdk.CaptureException(ex);

                    Console.WriteLine("Error processing request: " + ex.Message);

                    var response = new ErrorResponse();
                    response.ErrorMessage = "Error processing request: " + ex.Message;

                    string jsonResponse = PDFResponseSerializer.Serialize(response);

                    await writer.WriteLineAsync(jsonResponse);
                    await writer.FlushAsync();
                }               
                finally
                {
                    // Writer is closed first so any buffered reply is flushed before the client is
                    // disconnected.
                    writer.Close();
                    reader.Close();
                    pipeServer.Disconnect();
                }
            }
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);

            Console.WriteLine($"Error: {ex}");
        }
        finally
        {
            // Disposing the SDK flushes pending events before the process exits.
            sentry.Dispose();
        }
    }
}
