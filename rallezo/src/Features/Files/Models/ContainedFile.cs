using rallezo.Persistence;
using System;

namespace rallezo.Features.Files.Models
{
    /// <summary>
    ///     Required to keep an extra reference to the File,
    ///     otherwise the MemoryMappedFile would be disposed too
    ///     early.
    /// </summary>
    public record ContainedFile(File File, Sections Sections) : IDisposable
    {
        public void Dispose()
        {
            Sections.Dispose();
        }
    }
}
