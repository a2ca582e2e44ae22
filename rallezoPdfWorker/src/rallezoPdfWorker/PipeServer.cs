/*
 * Sets up Sentry and then serves the pipe in a loop: it creates a single-instance pipe, waits for
 * a client, and passes the connection to WorkerConnection.ServeAsync with HandleAsync and an error
 * callback. It disconnects and starts over. HandleAsync sends each request to PDFRenderer
 * according to its runtime type. An exception that escapes the loop is reported, ends RunServer,
 * and Sentry is then disposed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using rallezo.Shared;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using Sentry;

namespace rallezoPdfWorker;

/// <summary>
/// Serves one client at a time over a named pipe.
/// </summary>
public static class PipeServer
{
    /// <summary>
    /// A public field that RunServer passes to SentrySdk.Init. The release comes from the package
    /// manifest, so outside a package it reads 0.0.0.0.
    /// </summary>
    public static Action<SentryOptions> SentryOptions = (options) =>
    {
        options.Dsn = "https://examplePublicKey@o0.ingest.sentry.example/0";
        options.Debug = false;
        options.AutoSessionTracking = true;
        options.SendDefaultPii = false;
        options.DefaultTags.Add("process", "rallezoPdfWorker.exe");
        options.Release = ApplicationVersion.GetMsixPackageVersion().ToString();
    };

    /// <summary>
    /// Answers one request.
    /// </summary>
    private static async Task<PDFResponse> HandleAsync(PDFRequest request)
    {
        Console.WriteLine("Received request: " + request.Command);

        switch (request)
        {
            case RenderPageRequest renderRequest:

                byte[] imageData = await PDFRenderer.RenderPdfPageAsync(renderRequest.FilePath, renderRequest.PageIndex, renderRequest.Scale, renderRequest.RenderAnnotations, renderRequest.Password, renderRequest.HiddenObjectTags);

                var response = new RenderPageResponse { ImageData = imageData };

                Console.WriteLine("Response ready.");

                return response;
            case DeskewPageRequest deskewPageRequest:

                // Deskewing always uses the default scale of 5, since the request passes none.
                var deskewResponse = await PDFRenderer.DeskewPdfPageAsync(deskewPageRequest.FilePath, deskewPageRequest.PageIndex, password: deskewPageRequest.Password);

                Console.WriteLine("Response ready.");

                // DeskewPdfPageAsync returns a response on every path that does not throw, so null
                // is not expected here.
                return deskewResponse!;
            default:
                // Any request type not matched above ends up here.
                throw new NotImplementedException("Handling for this PDF command has not yet been implemented.");
        }
    }

    public static async Task RunServer(string pipeName)
    {
        var sentry = SentrySdk.Init(SentryOptions);

        try
        {
            // The loop ends only when an exception escapes it.
            while (true)
            {
                // A maximum of one instance lets just one server of this name exist, and each pass
                // disposes its pipe at the end of the iteration.
                using var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                Console.WriteLine("Waiting for client connection...");
                await pipeServer.WaitForConnectionAsync();
                Console.WriteLine("Client connected.");

                // The connection is served until the client hangs up; a request that fails is answered with an
                // ErrorResponse and reported.
                try
                {
                    await WorkerConnection.ServeAsync(pipeServer, HandleAsync, ex =>
                    {
                        SentrySdk.CaptureException(ex);

                        Console.WriteLine("Error processing request: " + ex.Message);
                    });
                }
                finally
                {
                    // The disconnect runs even when serving throws, before the pipe is disposed
                    // and a new one is created.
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
            sentry.Dispose();
        }
    }
}
