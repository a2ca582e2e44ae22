/*
 * Talks to one PDF worker process. Each request opens a new named-pipe connection, writes the
 * request as one line of JSON, and reads one line back within a reply timeout. The worker's exit
 * code is captured once into a TaskCompletionSource: from the Exited event, on dispose, and during
 * failure checks. This keeps it known after the Process can no longer be queried. When no reply
 * comes, whether from a timeout, a closed pipe or an IO error, the client waits briefly for the
 * worker's exit and reports a stopped-worker exception with its exit code rather than the raw
 * error. A connection reset by a worker that is still running is asked once more. On a timeout
 * it also kills the worker first. Replies pass through Interpret, which turns
 * error responses into service exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using rallezo.Services.Exceptions;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using rallezo.Shared.Serializer;

namespace rallezo.Services.Pdf;

public class PdfWorkerClient : IPdfWorker, IDisposable {
    /// <summary>
    /// How long a worker gets to answer an ordinary request, such as a render.
    /// </summary>
    public static readonly TimeSpan RenderReplyTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a worker gets to answer a <see cref="DeskewPageRequest"/> - <see cref="ReplyTimeoutFor(PDFRequest)"/> gives
    /// this rather than <see cref="RenderReplyTimeout"/> for that one, a deskew taking longer than a render.
    /// </summary>
    public static readonly TimeSpan DeskewReplyTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// How long <see cref="StoppedOrAsync">the check of why there's no answer</see> waits for the worker to
    /// have exited: a worker exited within it is reported as <see cref="PdfWorkerStoppedServiceException">ended</see>.
    /// </summary>
    private static readonly TimeSpan StoppingWait = TimeSpan.FromSeconds(1);

    public string PipeName { get; }
    public Process Process { get; }
    /// <summary>
    /// The id is read once at construction, so it is available without querying Process again.
    /// </summary>
    public int ProcessId { get; }

    /// <summary>
    /// <para>
    ///     How long the worker gets to answer a request, past which the worker is killed and the request made to fail.
    /// </para>
    /// <para>
    ///     <see langword="null"/> lets <see cref="ReplyTimeoutFor(PDFRequest)">each request pick its own budget</see>.
    /// </para>
    /// </summary>
    public TimeSpan? ReplyTimeout { get; init; }

    /// <summary>How long the worker gets to answer the given request - <see cref="DeskewReplyTimeout">longer</see> for a deskew than
    /// the rest.</summary>
    public static TimeSpan ReplyTimeoutFor(PDFRequest request) => request is DeskewPageRequest ? DeskewReplyTimeout : RenderReplyTimeout;

    /// <summary>
    /// The exit code of the worker, as soon as its exit has been seen.
    /// </summary>
    private readonly TaskCompletionSource<int> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The worker running in <paramref name="process"/>, reached through the pipe named <paramref name="pipeName"/>.</summary>
    public PdfWorkerClient(string pipeName, Process process) {
        PipeName = pipeName;
        Process = process;
        ProcessId = process.Id;

        // Subscribing through the Exited event below also switches on EnableRaisingEvents, so the
        // exit code gets captured when the process ends.
        Exited += (_, _) => KeepEnd();
    }

    /// <summary>
    /// The request last sent to the worker.
    /// </summary>
    public PDFRequest? LastRequest { get; private set; }

    public bool HasExited {
        get {
            try {
                // Process.HasExited throws InvalidOperationException when no process is associated
                // with the object; that case is treated as exited.
                return Process.HasExited;
            } catch(InvalidOperationException) {
                return true;
            }
        }
    }

    public int? ExitCode {
        get {
            // The captured code is preferred, since it stays readable after Process has been
            // disposed.
            if(_ended.Task.IsCompleted)
                return _ended.Task.Result;

            try {
                // Process.ExitCode throws InvalidOperationException while the process still runs,
                // which becomes null here.
                return Process.ExitCode;
            } catch(InvalidOperationException) {
                return null;
            }
        }
    }

    /// <summary>
    /// Records the worker's exit code in <see cref="_ended"/> when the process has exited.
    /// </summary>
    private void KeepEnd() {
        try {
            // TrySetResult keeps the first code recorded, so calling this repeatedly from the
            // event, Dispose and failure checks is harmless.
            if(Process.HasExited)
                _ended.TrySetResult(Process.ExitCode);
        } catch(InvalidOperationException) {}
    }

    public event EventHandler Exited {
        add {
            // Process raises Exited only when EnableRaisingEvents is true; removing a handler
            // leaves it switched on.
            Process.EnableRaisingEvents = true;
            Process.Exited += value;
        }
        remove => Process.Exited -= value;
    }

    public bool Stop() {
        if(Process.HasExited)
            return true;

        // Kill(true) ends the whole process tree. The result is false if the worker is still
        // running after the 2000 ms wait.
        Process.Kill(true);
        return Process.WaitForExit(2000);
    }

    public void Dispose() {
        // The exit code is captured before the Process is disposed, so ExitCode keeps answering
        // afterwards.
        KeepEnd();
        Process.Dispose();
    }

    /// <summary>
    /// Sends a request to the worker and awaits the response.
    /// </summary>
    public async Task<PDFResponse> SendCommandAsync(PDFRequest request) {
        try {
            return await SendOnceAsync(request);
        } catch(IOException) {
            // The worker is still running: the connection was reset as it replaced the pipe instance it had just
            // served. This client is the worker's alone for the request, so the new instance takes it.
            return await SendOnceAsync(request);
        }
    }

    private async Task<PDFResponse> SendOnceAsync(PDFRequest request) {
        // This is recorded before connecting, so it names the request even when the connection or
        // the reply fails.
        LastRequest = request;

        using NamedPipeClientStream pipeServer = new(
            ".",
            PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous
        );

        // 5 seconds to connect to the worker
        await pipeServer.ConnectAsync(5000);

        // leaveOpen lets the finally block close the writer and reader without them disposing the
        // pipe; the using declaration disposes it.
        StreamWriter sw = new(pipeServer, Encoding.UTF8, leaveOpen: true);
        StreamReader sr = new(pipeServer, Encoding.UTF8, leaveOpen: true);

        // A connect timeout is thrown before this try, so it reaches the caller as a plain
        // TimeoutException without the exit check.
        try {
            // The request travels as JSON, framed as a single line.
            string jsonRequest = PDFRequestSerializer.Serialize(request);
            await sw.WriteLineAsync(jsonRequest);
            // The flush pushes the request out of the writer's buffer; without it, both sides
            // could wait on each other.
            await sw.FlushAsync();

            // A client-wide ReplyTimeout overrides the per-request budget. For example, with none
            // set, a DeskewPageRequest gets 120 seconds and any other request gets 60.
            TimeSpan replyTimeout = ReplyTimeout ?? ReplyTimeoutFor(request);
            string? jsonResponse;
            using (CancellationTokenSource answering = new(replyTimeout))
                try {
                    jsonResponse = await sr.ReadLineAsync(answering.Token);
                } catch(OperationCanceledException) when(answering.IsCancellationRequested) {
                    // Only cancellation from this timer reaches here, thanks to the filter on
                    // IsCancellationRequested.
                    TimeoutException hung = new($"The PDF worker didn't answer in {replyTimeout.TotalSeconds:0} seconds.");

                    // Killed, so the worker doesn't stay occupied.
                    try {
                        // A failure to kill is ignored, so the timeout is still reported.
                        Stop();
                    } catch(Exception stopException) when(stopException is InvalidOperationException or Win32Exception) {}

                    // Gone rather than hung: the cause is that, and it names it, rather than a timeout.
                    if(await StoppedOrAsync(hung) is PdfWorkerStoppedServiceException stopped)
                        throw stopped;

                    // The worker was just killed, so a timeout is always reported as a stopped
                    // worker, with -1 when no exit code could be read.
                    throw new PdfWorkerStoppedServiceException(ExitCode ?? -1, hung);
                }

            // A null line means the worker closed the pipe before answering; it is reported as
            // stopped if the worker has exited.
            return jsonResponse is not null
                ? Interpret(PDFResponseSerializer.Deserialize(jsonResponse))
                : throw await StoppedOrAsync(new InvalidOperationServiceException("ReceivedNullResponseFromWorker"));
        } catch(IOException ioException) {
            // The stopped-worker exceptions thrown in the timeout branch are not IOExceptions, so
            // they pass this catch untouched.
            throw await StoppedOrAsync(ioException);
        } finally {
            try {
                // Closing the writer flushes it, which throws IOException on a broken pipe. That
                // is ignored so that the exception already in flight survives.
                sw.Close();
            } catch(IOException) { }

            sr.Close();
        }
    }

    /// <summary>
    /// The reason a request to a worker didn't get an answer: a <see cref="PdfWorkerStoppedServiceException"/> when the worker has exited
    /// within the <see cref="StoppingWait">wait</see>, otherwise <paramref name="otherwise"/>.
    /// </summary>
    private async Task<Exception> StoppedOrAsync(Exception otherwise) {
        // Checking first catches an exit that has already happened even if the Exited event has
        // not fired yet.
        KeepEnd();

        try {
            // WaitAsync throws TimeoutException if the worker has not exited within one second;
            // _ended is only ever given a result, never a fault.
            int exitCode = await _ended.Task.WaitAsync(StoppingWait);
            return new PdfWorkerStoppedServiceException(exitCode, otherwise);
        } catch(TimeoutException) {
            // One last check after the wait catches an exit the event has not reported yet.
            KeepEnd();
            return _ended.Task.IsCompleted ? new PdfWorkerStoppedServiceException(_ended.Task.Result, otherwise) : otherwise;
        }
    }

    /// <summary>The response a worker sent back: an error response comes back as that problem's exception, an unexpected one as a <see cref="NotImplementedServiceException"/>.</summary>
    public static PDFResponse Interpret(PDFResponse response) => response switch {
        RenderPageResponse or DeskewPageResponse => response,
        ErrorResponse { ErrorCode: "FileNotFound" } error => throw new FileMissingServiceException(error.FilePath ?? string.Empty),
        ErrorResponse error => throw new InvalidOperationServiceException("ReceivedErrorResponseFromWorker", error.ErrorMessage),
        _ => throw new NotImplementedServiceException("ReceivedUnexpectedResponseType")
    };
}
