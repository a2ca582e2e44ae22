/*
 * Groups the state of a set of files: the canvas and history contexts, the file list, the selected
 * file and page, and observable flags for emptiness, selection and paging. PageIndex is the only
 * settable page member, while PageNumber and SelectedPage are read-only.
 */
using System.Collections.ObjectModel;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context;

public interface IFilesContext : System.ComponentModel.INotifyPropertyChanged
{
    ICanvasContext CanvasContext { get; }
    IHistoryContext HistoryContext { get; }
    ObservableCollection<FileModel> Files { get; }

    FileModel SelectedFile { get; set; }
    int PageIndex { get; set; }
    int PageNumber { get; }
    PageModel SelectedPage { get; }
    bool AllChecked { get; }

    IObservable<bool> HasFilesObservable { get; }
    IObservable<bool> FilesEmptyObservable { get; }
    IObservable<bool> HasSelectedFileObservable { get; }
    IObservable<bool> HasNoSelectedFileObservable { get; }
    IObservable<bool> CanMoveNextObservable { get; }
    IObservable<bool> CanMovePreviousObservable { get; }
}
