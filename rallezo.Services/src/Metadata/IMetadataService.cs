using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata.Models;

namespace rallezo.Services.Metadata
{
    /// <summary>
    /// Reads and writes the tagging properties stored inside part files.
    /// </summary>
    public interface IMetadataService
    {
        /// <summary>
        /// Keys are the constants in MetadataKeys.
        /// </summary>
        T ReadMetadataProperty<T>(IFile file, string key);
        /// <summary>
        /// The boolean result reports whether the write succeeded.
        /// </summary>
        bool WriteMetadataProperty<T>(IFile file, string key, T value);
        /// <summary>
        /// Writes the property into the copy of the file at <paramref name="path"/>, such as a
        /// temporary file about to replace it.
        /// </summary>
        bool WriteMetadataPropertyInto<T>(IFile file, string path, string key, T value);
        void DeleteMetadataProperty(IFile file, string key);
        FileMetadataModel ReadMetadataProperties(IFile file);
        /// <summary>
        /// The boolean result reports whether the write succeeded.
        /// </summary>
        bool WriteMetadataProperties(FileMetadataModel metadataModel, IFile file);
    }
}
