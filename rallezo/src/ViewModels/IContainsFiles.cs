using rallezo.Context;
using rallezo.Context.History;

namespace rallezo.ViewModels;

/// <summary>
/// View Models that require a FilesContext instance to be available to them
/// </summary>
public interface IContainsFiles
{
    /// <summary>
    /// A FilesContext instance containing the available files in the Files Manager
    /// </summary>
    IFilesContext FilesContext { get; }

    /// <summary>
    /// The history context of the files
    /// </summary>
    public IHistoryContext History => FilesContext.HistoryContext;
}
