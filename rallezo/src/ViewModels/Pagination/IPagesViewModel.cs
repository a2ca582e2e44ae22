/*
 * Describes a pages view model: the selected file, its page thumbnails, observables for moving
 * pages backward or forward, a select-all command and a pages-shown event.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using rallezo.Services.FileNaming.Models;

namespace rallezo.ViewModels.Pagination;

public interface IPagesViewModel
{
    IFile? SelectedFile { get; set; }
    IObservable<bool> CanMovePagesBackward { get; }
    IObservable<bool> CanMovePagesForward { get; }
    ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays> Pages { get; }
    bool AllPagesChecked { get; }
    ICommand SelectAllPagesCommand { get; }
    event EventHandler? PagesShown;
    PageThumbnails Thumbnails { get; }
}
