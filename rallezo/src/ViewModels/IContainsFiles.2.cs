/*
 * Marks a view model that exposes a files context.
 */
using rallezo.Context;

namespace rallezo.ViewModels;

public interface IContainsFiles
{
    IFilesContext FilesContext { get; }
}
