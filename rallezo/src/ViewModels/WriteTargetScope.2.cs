/*
 * Whether a write applies to the selected file or to all checked files.
 */
namespace rallezo.ViewModels;

public enum WriteTargetScope
{
    SelectedFile,
    CheckedFiles
}
