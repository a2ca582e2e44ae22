/*
 * Page list contract for the selected file: read-only page thumbnails, observables for whether
 * pages can move forward or backward, an all-checked flag, and a select-all command.
 */
using rallezo.Services.FileNaming.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace rallezo.ViewModels.Pagination;

public interface IPagesViewModel
{
    IFile SelectedFile { get; set; }
    IObservable<bool> CanMovePagesBackward { get; }
    IObservable<bool> CanMovePagesForward { get; }
    ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays> Pages { get; }
    bool AllPagesChecked { get; }
    ICommand SelectAllPagesCommand { get; }
}
