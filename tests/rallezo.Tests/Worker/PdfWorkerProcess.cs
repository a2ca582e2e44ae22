using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using rallezo.Shared.Serializer;

namespace rallezo.Tests.Worker;

/// <summary>
/// The built worker started as its own process the way the app starts it - a pipe name, then this process as its
/// parent - and asked over the pipe the way the app asks it: one connection, one JSON line each way.
/// </summary>
public sealed class PdfWorkerProcess : IDisposable
{
    private readonly Process _process;

    public string PipeName { get; } = "rallezoPipe_" + Random.Shared.NextInt64().ToString("x12");

    /// <summary>Files the tests make for the worker to read, removed with the worker.</summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("rallezo-worker-").FullName;

    public PdfWorkerProcess()
    {
        // The app's build puts the worker's executable in rallezoPdfWorker/ beside the tests, as the app is referenced.
        var executable = Path.Combine(AppContext.BaseDirectory, "rallezoPdfWorker", OperatingSystem.IsWindows() ? "rallezoPdfWorker.exe" : "rallezoPdfWorker");
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var parent = Process.GetCurrentProcess();
        info.ArgumentList.Add(PipeName);
        info.ArgumentList.Add("--parent-pid");
        info.ArgumentList.Add(Environment.ProcessId.ToString());
        info.ArgumentList.Add("--parent-start-ticks");
        info.ArgumentList.Add(parent.StartTime.ToUniversalTime().Ticks.ToString());

        _process = Process.Start(info) ?? throw new InvalidOperationException("The worker did not start.");
        // Its log is read off so that it never waits on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
    }

    /// <summary>
    /// Asks up to three times, as the app's pool does: a connection made while the worker is replacing the pipe
    /// instance it has just served can be reset.
    /// </summary>
    public async Task<PDFResponse> SendAsync(PDFRequest request)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await SendOnceAsync(request);
            }
            catch (IOException) when (attempt < 3)
            {
            }
        }
    }

    private async Task<PDFResponse> SendOnceAsync(PDFRequest request)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);

        await using var writer = new StreamWriter(pipe, Encoding.UTF8, leaveOpen: true);
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        await writer.WriteLineAsync(PDFRequestSerializer.Serialize(request));
        await writer.FlushAsync();

        var line = await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("The worker closed the pipe without answering.");
        return PDFResponseSerializer.Deserialize(line);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Folder, true);
    }
}
