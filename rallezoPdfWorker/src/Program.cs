using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading.Tasks;
using rallezoPdfWorker;

/// <summary>
/// Entry point for the worker; the first argument names the pipe it serves, and "--parent-pid" with
/// "--parent-start-ticks" the app that started it, which the worker does not outlive.
/// </summary>
class Program
{
    static async Task Main(string[] args)
    {
        if(args.Length == 0)
        {
            throw new InvalidOperationException("No pipe name provided");
        }

        string pipeName = args[0];
        ExitWithParent(args);
        await PipeServer.RunServer(pipeName);
    }

    /// <summary>
    /// Ends the worker when the process named by --parent-pid ends. Its start time, in UTC ticks, tells it from a
    /// later process given the same id (within a second: each process works the time out from the boot time
    /// anew); a parent already gone ends the worker at once.
    /// </summary>
    static void ExitWithParent(string[] args)
    {
        int pidAt = Array.IndexOf(args, "--parent-pid"), ticksAt = Array.IndexOf(args, "--parent-start-ticks");
        if (pidAt < 0 || pidAt + 1 >= args.Length || !int.TryParse(args[pidAt + 1], out int pid))
        {
            return;
        }

        Process parent;
        try
        {
            parent = Process.GetProcessById(pid);
            if (ticksAt >= 0 && ticksAt + 1 < args.Length && long.TryParse(args[ticksAt + 1], out long ticks)
                && Math.Abs(parent.StartTime.ToUniversalTime().Ticks - ticks) > TimeSpan.TicksPerSecond)
            {
                Environment.Exit(0);
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            // No such process, or it ended while being looked at.
            Environment.Exit(0);
            return;
        }

        _ = parent.WaitForExitAsync().ContinueWith(_ => Environment.Exit(0));
    }
}
