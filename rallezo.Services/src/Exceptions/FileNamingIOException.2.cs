using System;

namespace rallezo.Services.Exceptions;

/// <summary>
/// Exception thrown by FileNamingService when a file cannot be written (I/O error).
/// Contains the file index so ViewModel knows which file failed.
/// </summary>
public class FileNamingIOException : Exception
{
    /// <summary>
    /// The global index of the file that failed
    /// </summary>
    public int FileIndex { get; set; }

    /// <summary>
    /// Unlike the service exceptions, this type carries no error key. Callers identify the failed
    /// file through FileIndex.
    /// </summary>
    public FileNamingIOException(int fileIndex) : base()
    {
        FileIndex = fileIndex;
    }

    public FileNamingIOException(int fileIndex, string message) : base(message)
    {
        FileIndex = fileIndex;
    }

    /// <summary>
    /// The inner exception keeps the underlying I/O failure, while FileIndex says which file it
    /// hit.
    /// </summary>
    public FileNamingIOException(int fileIndex, string message, Exception inner) : base(message, inner)
    {
        FileIndex = fileIndex;
    }
}
