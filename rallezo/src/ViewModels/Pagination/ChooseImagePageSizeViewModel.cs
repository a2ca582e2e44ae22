/*
 * Holds the image page size the user picks, raising change notification so bound controls stay in
 * sync.
 */
using ReactiveUI;
using rallezo.Domain.Entities;

namespace rallezo.ViewModels.Pagination;

public class ChooseImagePageSizeViewModel : ReactiveObject
{
    private ImagePageSize _pageSize;

    public ImagePageSize PageSize
    {
        get => _pageSize;
        set => this.RaiseAndSetIfChanged(ref _pageSize, value);
    }
}
