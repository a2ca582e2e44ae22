/*
 * Keeps a pool of five external PDF worker processes, each reached through its own named pipe, in
 * an async queue. A caller of QueueRequestAsync waits until a worker is free and takes it out of
 * the queue for the length of one request. Afterwards the worker is put back, or a replacement is
 * started if its process has exited. A failing request is tried up to three times, possibly on
 * different workers. In Avalonia design mode no workers are started.
 */
using Microsoft.Extensions.Logging;
using rallezo.Infrastructure.Collections;
using rallezo.Services.CrossPlatform;
using rallezo.Services.Exceptions;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using rallezo.Shared.Serializer;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;

namespace rallezo.Services.Pdf
{
    public class PdfWorkerPoolService : IPdfWorkerPoolService, IDisposable
    {
        private readonly ICrossPlatformService _crossPlatformService;
        private readonly ILogger<PdfWorkerPoolService> _logger;
        /// <summary>
        /// Holds only idle workers; a worker in use is absent from the queue until its request
        /// finishes.
        /// </summary>
        private readonly AsyncQueue<PdfWorkerClient> _availableWorkers;
        private const bool DEBUG_MODE = false;
        public PdfWorkerPoolService(ICrossPlatformService crossPlatformService, ILogger<PdfWorkerPoolService> logger)
        {
            _crossPlatformService = crossPlatformService;
            _logger = logger;
            var workerCount = 5;
            _availableWorkers = new AsyncQueue<PdfWorkerClient>();
            for (int i = 0; i < workerCount; i++)
                CreateAndAddWorker();
        }

        /// <summary>
        /// Starts the worker executable with the pipe name as its only command-line argument, so
        /// the process and its client share the same name.
        /// </summary>
        private void CreateAndAddWorker()
        {
            if (Avalonia.Controls.Design.IsDesignMode) return;
            var pipeName = CreateSafePipeName();
            var workerPath = GetWorkerPath();
            var startInfo = new ProcessStartInfo
            {
                FileName = workerPath,
                Arguments = pipeName,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var process = Process.Start(startInfo) ?? throw new InvalidOperationServiceException("FailedToStartProcessWithPipeName", [pipeName]);
            _availableWorkers.Enqueue(new PdfWorkerClient(pipeName, process));
        }

        private string GetWorkerPath()
        {
            // A packaged Windows app looks for the worker folder one directory above the
            // assembly's directory. An unpackaged Windows app looks beside the assembly. Other
            // platforms look beside the running executable and use a name without .exe.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && _crossPlatformService.IsPackagedWindowsApp())
            {
                var appPath = Assembly.GetExecutingAssembly().Location;
                var binDir = Path.GetDirectoryName(appPath);
                var rootDir = Path.GetDirectoryName(binDir);
                var workerExe = "rallezoPdfWorker.exe";
                return Path.Combine(rootDir ?? "", "rallezoPdfWorker", workerExe);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !_crossPlatformService.IsPackagedWindowsApp())
            {
                var appPath = Assembly.GetExecutingAssembly().Location;
                var binDir = Path.GetDirectoryName(appPath);
                var workerExe = "rallezoPdfWorker.exe";
                return Path.Combine(binDir ?? "", "rallezoPdfWorker", workerExe);
            }
            else
            {
                
                var appPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName
                    ?? throw new InvalidOperationException("Cannot determine process path.");
                var appDir = Path.GetDirectoryName(appPath)
                    ?? throw new InvalidOperationException("Cannot determine executable directory.");

                var workerExe = "rallezoPdfWorker";
                return Path.Combine(appDir, "rallezoPdfWorker", workerExe);
            }
        }
        private static string CreateSafePipeName()
        {
            // The name is a fixed prefix plus the non-negative random 64-bit value in lowercase
            // hex, padded to at least 12 digits.
            return $"rallezoPipe_{Random.Shared.NextInt64():x12}";
        }
        private static string CreateSafePipeNameWithGuard()
        {
            // macOS temp dir alone can be 48 chars (e.g. /var/folders/l0/<32-char-tag>/T/).
            // Compute how much room remains for the pipe name itself.
            var tempDir = System.IO.Path.GetTempPath();
            const int unixSocketMax = 104;                         // conservative: macOS limit
            int prefix = "rallezoPipe_".Length;                 // 9

            // Available chars for the name itself (after dir + OS overhead)
            var available = unixSocketMax - tempDir.Length - prefix;
            // Example: a 48-character temp path leaves 104 - 48 - 12 = 44, minus 1 gives 43, so
            // the 13-character suffix fits untrimmed; the result is never below 1.
            available = Math.Max(1, available - 1);                // reserve 1 char for OS separator logic

            // Trim the hex suffix to fit
            var suffix = "p" + Random.Shared.NextInt64().ToString("x12");
            // Only the p-prefixed suffix is returned, without the rallezoPipe_ prefix counted
            // above.
            return suffix.Length <= available ? suffix : suffix[..available];
        }
        public async Task<PDFResponse> QueueRequestAsync(PDFRequest request)
        {
            Exception? lastException = null;
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                if (attempt > 1) _logger.LogWarning("Retrying processing - attempt {attempt}", attempt);
                // Waits for an idle worker; that worker stays out of the pool until the finally
                // block requeues or replaces it.
                PdfWorkerClient worker = await _availableWorkers.DequeueAsync();
                try
                {
                    var result = await worker.SendCommandAsync(request);
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,"Error sending command",[]);
                    lastException = ex;
                }
                finally // return worker back to pool, or create a replacement if dead
                {
                    // Runs on success and on failure, so each dequeued worker is either requeued
                    // or replaced by a newly started one.
                    if (worker.Process.HasExited)
                    {
                        _logger.LogWarning("Replacing a dead worker with a new instance.");
                        worker.Dispose();
                        CreateAndAddWorker();
                    }
                    else
                    {
                        _availableWorkers.Enqueue(worker);
                    }
                }              
            }
            // Reached only after three failed attempts; the last failure is kept as the inner
            // exception.
            var exception = new InvalidOperationServiceException(lastException!, "SomethingWentWrongRenderingPage",[]);
            _logger.LogError(lastException!, "Something went wrong rendering a page");
            throw exception;
        }

        public void Dispose()
        {
            // Workers dequeued for a request in progress are not in the queue at this point, so
            // only idle workers are killed and disposed here.
            foreach (var worker in _availableWorkers.Que)
            {
                if (!worker.Process.HasExited)
                {
                    worker.Process.Kill();
                }
                worker.Dispose();
            }
        }
    }
}
