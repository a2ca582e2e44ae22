/*
 * Wraps a stored page-number section as a bindable object that raises change notifications, keeps
 * its page range consistent while it is edited, and turns it back into a model with ToModel.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Editor.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class PageNumberSectionViewModel : ReactiveObject
{
    /// <summary>
    /// Writes the backing fields directly, so loaded values skip the setters' clamping and raise no
    /// notifications.
    /// </summary>
    public PageNumberSectionViewModel(PageNumberSectionModel model)
    {
        _fullFileName = model.FullFileName;
        _startPage = model.StartPage;
        _endPage = model.EndPage;
        _style = model.Style;
        _startAt = model.StartAt;
    }

    private string _fullFileName;
    public string FullFileName
    {
        get => _fullFileName;
        set => this.RaiseAndSetIfChanged(ref _fullFileName, value);
    }

    private int _startPage;
    public int StartPage
    {
        get => _startPage;
        set
        {
            this.RaiseAndSetIfChanged(ref _startPage, value < 1 ? 1 : value);
            // A null EndPage compares as false here, so an open-ended section stays open;
            // otherwise, for example, EndPage 3 with a new StartPage of 5 becomes 5.
            if (EndPage < StartPage)
            {
                EndPage = StartPage;
            }
        }
    }

    private int? _endPage;
    public int? EndPage
    {
        get => _endPage;
        // Clamps only a non-null value, so with StartPage 4, setting 2 stores 4 while null stays
        // null.
        set => this.RaiseAndSetIfChanged(ref _endPage, value is not null && value < StartPage ? StartPage : value);
    }

    private PageNumberStyle _style;
    public PageNumberStyle Style
    {
        get => _style;
        set => this.RaiseAndSetIfChanged(ref _style, value);
    }

    private int _startAt;
    public int StartAt
    {
        get => _startAt;
        set => this.RaiseAndSetIfChanged(ref _startAt, value);
    }

    public PageNumberSectionModel ToModel() => new()
    {
        FullFileName = FullFileName,
        StartPage = StartPage,
        EndPage = EndPage,
        Style = Style,
        StartAt = StartAt,
    };
}
