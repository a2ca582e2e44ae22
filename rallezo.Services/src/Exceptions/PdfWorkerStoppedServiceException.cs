/*
 * Carries the exit code both as ExitCode and as the single parameter of the "PdfWorkerStopped"
 * error text.
 */
namespace rallezo.Services.Exceptions
{
    /// <summary>
    ///     The Pdf worker process stopped abnormally, with the exit code it ended with.
    /// </summary>
    public class PdfWorkerStoppedServiceException : InvalidOperationServiceException
    {
        /// <summary>
        ///     The value the Pdf worker exited with.
        /// </summary>
        public int ExitCode { get; }

        /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
        public PdfWorkerStoppedServiceException(int exitCode, Exception? innerException = null) :
            base(innerException, "PdfWorkerStopped", exitCode.ToString())
        {
            // Stored after the base constructor has already formatted the same code into the
            // message parameters.
            ExitCode = exitCode;
        }
    }
}
