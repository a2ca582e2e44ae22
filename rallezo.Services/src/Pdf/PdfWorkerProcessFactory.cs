/*
 * Starts one worker process per call. It picks a random pipe name and finds the worker executable
 * for the platform and packaging. It passes the pipe name, this process's id and its UTC start
 * time in ticks as arguments, then wraps the process and pipe in a PdfWorkerClient. The pool calls
 * Start once for each missing worker and uses PoolSize as its target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using rallezo.Services.CrossPlatform;
using rallezo.Services.Exceptions;
using rallezo.Shared;

namespace rallezo.Services.Pdf;

/// <summary>
/// Starts one rallezoPdfWorker process per worker the pool needs, given a pipe name
/// to connect back to, so the GUI host can outlive any one worker crashing.
/// </summary>
public class PdfWorkerProcessFactory : IPdfWorkerFactory
{
    private readonly ICrossPlatformService _crossPlatformService;
    private const bool DEBUG_MODE = false;

    public PdfWorkerProcessFactory(ICrossPlatformService crossPlatformService)
    {
        _crossPlatformService = crossPlatformService;
    }

    /// <summary>
    /// The pool keeps this many workers, less any it has decided to go without.
    /// </summary>
    public int PoolSize => 5;
    
    public IPdfWorker Start()
    {
        var pipe = CreateSafePipeName();

        Process? process;
        var workerPath = GetWorkerPath();

        // The current process object is disposed once its start time has been read.
        using (var parent = Process.GetCurrentProcess())
        {
            var info = new ProcessStartInfo
            {
                FileName = workerPath,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            info.ArgumentList.Add(pipe);
            info.ArgumentList.Add("--parent-pid");
            info.ArgumentList.Add(Environment.ProcessId.ToString());
            info.ArgumentList.Add("--parent-start-ticks");
            info.ArgumentList.Add(parent.StartTime.ToUniversalTime().Ticks.ToString());

            process = Process.Start(info);
        }

        // Process.Start can return null, and that case is reported together with the pipe name.
        if (process is null)
        {
            throw new InvalidOperationServiceException("FailedToStartProcessWithPipeName", [pipe]);
        }

        return new PdfWorkerClient(pipe, process);
    }
    
    private string GetWorkerPath()
    {
        // For a packaged Windows app, the worker is in a folder beside the app's folder
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && _crossPlatformService.IsPackagedWindowsApp())
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var path = assembly.Location;
            var appDir = Path.GetDirectoryName(path);
            // Example: an assembly in C:\A\B gives C:\A\rallezoPdfWorker\rallezoPdfWorker.exe.
            var installDir = Path.GetDirectoryName(appDir); // up one level
            var exeName = $"rallezoPdfWorker.exe";
            // A null directory becomes an empty string, which leaves the path relative to the
            // working directory.
            return Path.Combine(installDir??"", "rallezoPdfWorker", exeName);
        }
        // For Windows non-packaged app, the worker is in a subdirectory of the main executable directory
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !_crossPlatformService.IsPackagedWindowsApp())
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var path = assembly.Location;
            var appDir = Path.GetDirectoryName(path);
            var exeName = $"rallezoPdfWorker.exe";
            return Path.Combine(appDir??"", "rallezoPdfWorker", exeName);
        }
        
        // Otherwise, run the worker from this same publish folder.
        var executable = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Cannot determine process path.");

        var executableDirectory = Path.GetDirectoryName(executable)
            ?? throw new InvalidOperationException("Cannot determine executable directory.");

        // Off Windows the executable has no extension.
        return Path.Combine(executableDirectory, "rallezoPdfWorker", "rallezoPdfWorker");
    
    }
    private static string CreateSafePipeName()
    {
        // NextInt64 is never negative, and the x12 format writes at least 12 lowercase hex digits,
        // 16 at most.
        return "rallezoPipe_" + Random.Shared.NextInt64().ToString("x12");
    }
    private static string CreateSafePipeNameWithGuard()
    {
        var tempPath = Path.GetTempPath();

        // Room left in a 104-character socket path after the temp path and the "rallezoPipe_" prefix.
        int max = 104 - tempPath.Length - "rallezoPipe_".Length;

        // Reserve 1 for the separator.
        max = Math.Max(1, max - 1);

        var suffix = "p" + Random.Shared.NextInt64().ToString("x12");
        // Example: a 40-character temp path leaves 104 − 40 − 12 − 1 = 51, so the 13- to
        // 17-character suffix is kept whole. Only a very long temp path truncates it.
        return suffix.Length > max ? suffix.Substring(0, max) : suffix;
    }
}
