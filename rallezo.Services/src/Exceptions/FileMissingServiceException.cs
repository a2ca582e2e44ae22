/*
 * Reports a file that is no longer there: the error text gets only the file name, while FilePath
 * keeps the full path it was given.
 */
namespace rallezo.Services.Exceptions
{
    /// <summary>
    ///     A file the program expected to be there is there no more - deleted or moved since it was found.
    /// </summary>
    public class FileMissingServiceException : ServiceException
    {
        /// <summary>
        ///     The file that went missing.
        /// </summary>
        public string FilePath { get; }

        /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
        public FileMissingServiceException(string filePath, Exception? innerException = null)
            : base(innerException, "FileMovedOrDeleted", Path.GetFileName(filePath))
        {
            FilePath = filePath;
        }
    }
}
