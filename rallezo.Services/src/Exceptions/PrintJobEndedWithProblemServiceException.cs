/*
 * Names the print jobs that ended with a printer problem, with the run error, if any, kept as the
 * inner exception.
 */
namespace rallezo.Services.Exceptions;

/// <summary>
///     One or more print jobs ended with a printer problem, with the jobs concerned named.
/// </summary>
public class PrintJobEndedWithProblemServiceException : ServiceException
{
    /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
    public PrintJobEndedWithProblemServiceException(
        IReadOnlyList<string> jobs,
        Exception? runError = null) : base(runError, "PrintJobEndedWithPrinterProblem")
    {
        // Jobs is kept as the list given; RunError is null when no run error was passed.
        Jobs = jobs;
    }

    /// <summary>
    ///     The jobs that ended with a problem.
    /// </summary>
    public IReadOnlyList<string> Jobs { get; }

    /// <summary>
    ///     The error raised while running the print, if any.
    /// </summary>
    public Exception? RunError => InnerException;
}
