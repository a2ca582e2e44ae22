using rallezo.Shared.Requests;
using rallezo.Shared.Responses;

namespace rallezo.Services.Pdf;

/// <summary>
/// One running PDF worker process that the pool sends requests to.
/// </summary>
public interface IPdfWorker : IDisposable
{
    int ProcessId { get; }

    bool HasExited { get; }

    /// <summary>
    /// The exit code, or null while the worker still runs.
    /// </summary>
    int? ExitCode { get; }

    /// <summary>
    /// The request last sent, which the pool logs when the worker stops.
    /// </summary>
    PDFRequest? LastRequest { get; }

    event EventHandler Exited;

    Task<PDFResponse> SendCommandAsync(PDFRequest request);

    /// <summary>
    /// Ends the worker; false when it is still running after the wait.
    /// </summary>
    bool Stop();
}
