/*
 * An error raised while opening files for naming, carrying the index of the file concerned. It
 * derives straight from Exception, not ServiceException, so it has no error key or level. Each
 * constructor sets FileIndex, and the public setter lets it be changed afterwards.
 */
namespace rallezo.Services.Exceptions
{
    /// <summary>
    ///     An exception that is called when there is an issue with the IO of trying to open the files.
    /// </summary>
    public class FileNamingIOException : Exception
    {
        /// <summary>
        ///     The file index that caused the exception.
        /// </summary>
        public int FileIndex { get; set; }

        /// <summary>
        ///     With the file index that caused the exception.
        /// </summary>
        /// <param name="fileIndex">The file index that caused the error.</param>
        public FileNamingIOException(int fileIndex)
        {
            // The index is stored as given, with no range check.
            FileIndex = fileIndex;
        }

        /// <summary>
        ///     With the file index that caused the exception, and a message.
        /// </summary>
        /// <inheritdoc cref="System.Exception(string)" />
        public FileNamingIOException(int fileIndex, string message) : base(message)
        {
            FileIndex = fileIndex;
        }

        /// <summary>
        ///     With the file index that caused the exception, a message and the inner exception.
        /// </summary>
        /// <inheritdoc cref="System.Exception(string,System.Exception)" />
        public FileNamingIOException(int fileIndex, string message, Exception inner) : base(message, inner)
        {
            // Keeps the inner exception, so the IO error behind it is still reachable.
            FileIndex = fileIndex;
        }
    }
}
