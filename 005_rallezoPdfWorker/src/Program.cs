using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using rallezoPdfWorker;

/// <summary>
/// Entry point for the worker; the first argument names the pipe it serves.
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
        await PipeServer.RunServer(pipeName);
    }
}
