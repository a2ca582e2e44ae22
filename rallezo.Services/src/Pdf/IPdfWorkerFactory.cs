namespace rallezo.Services.Pdf;

/// <summary>
/// Starts the worker processes the pool keeps.
/// </summary>
public interface IPdfWorkerFactory
{
    /// <summary>
    /// How many workers the pool keeps running.
    /// </summary>
    int PoolSize { get; }

    IPdfWorker Start();
}
