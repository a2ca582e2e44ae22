/*
 * Holds a single ImagePageSize and raises a change notification when it is set to a different
 * value.
 */
using ReactiveUI;
using rallezo.Domain.Entities;

namespace rallezo.ViewModels.Pagination;

public class ChooseImagePageSizeViewModel : ReactiveObject
{
    private ImagePageSize _pageSize;
    public ImagePageSize PageSize
    {
        get  => _pageSize;
        set => this.RaiseAndSetIfChanged(ref _pageSize, value);
    }
}
