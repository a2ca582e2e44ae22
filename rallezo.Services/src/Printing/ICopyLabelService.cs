using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Printing;

/// <summary>
/// Works out the copy labels printed on the copies of the files.
/// </summary>
public interface ICopyLabelService
{
    /// <summary>
    /// Plans the labels of the ticked, numbered files and gives each file its labels.
    /// </summary>
    Task<CopyLabelPlan> AssignAsync(IEnumerable<FileModel> files);

    /// <summary>
    /// Plans the labels without giving them to the files.
    /// </summary>
    Task<CopyLabelPlan> PreviewAsync(IEnumerable<FileModel> files);
}
