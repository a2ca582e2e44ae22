/*
 * Holds one thumbnail per page of a file and tracks which pages the user has ticked. SetPages
 * builds the thumbnails and starts their rendering, two DynamicData pipelines derive CanInsert and
 * AllChecked from the IsSelected flags, and SelectAllCommand writes a single value to every flag.
 */
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Infrastructure.Extensions;
using rallezo.ViewModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;

namespace rallezo.ViewModels.Pagination;

public class ChoosePdfPagesViewModel : ReactiveObject
{
    private readonly IServiceProvider _serviceProvider;
    private ObservableAsPropertyHelper<bool> _allChecked;

    public ChoosePdfPagesViewModel(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // AutoRefresh re-runs the check whenever a page's IsSelected changes, not only on add or
        // remove, so this emits true while at least one page is ticked.
        this.CanInsert = 
            this.Pages
                .ToObservableChangeSet()
                .AutoRefresh(page => page.PageModel.IsSelected)
                .ToCollection()
                .Select(pages => pages.Where(p => p.PageModel != null && p.PageModel.IsSelected).Count() > 0);

        SelectAllCommand = ReactiveCommand.Create<bool>(SelectAll);
        // Any() keeps an empty list from counting as all checked; with three pages, two ticked
        // gives false and ticking the third gives true. Values reach the main thread before the
        // property change is raised.
        _allChecked =
            this.Pages
                .ToObservableChangeSet()
                .AutoRefresh(p => p.PageModel.IsSelected)
                .QueryWhenChanged(q => q.Any() && q.All(p => p.PageModel.IsSelected))
                .ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, nameof(AllChecked));
    }

    private ObservableCollection<PageThumbnailViewModel> _pages = new();
    public ObservableCollection<PageThumbnailViewModel> Pages
    { get => _pages; set => this.RaiseAndSetIfChanged(ref _pages, value); }

    public void SetPages(rallezo.Services.FileNaming.Models.IFile fileModel)
    {
        // The index is the page's position in PageModels and stays paired with its model.
        var pageThumbnailViewModels = fileModel.PageModels.Select((pm, index) =>
        {
            var pageModelWithIndex = new rallezo.Services.FileNaming.Models.PageModelWithIndex(pm, index);
            var pageThumbnailViewModel = ActivatorUtilities.CreateInstance<PageThumbnailViewModel>(_serviceProvider, fileModel, pageModelWithIndex);
            pageThumbnailViewModel.StartImageRender();
            return pageThumbnailViewModel;
        }).ToObservableCollection();

        // The same collection instance is refilled because the constructor's pipelines observe it.
        this.Pages.Clear();
        this.Pages.AddRange(pageThumbnailViewModels);
    }


    public ICommand SelectAllCommand { get; set; }

    private void SelectAll(bool isChecked)
    {
        foreach (var page in this.Pages)
        {
            page.PageModel.IsSelected = isChecked;
        }
    }

    public bool AllChecked => _allChecked.Value;

    /// <summary>
    /// This is re-evaluated against the current flags on every read.
    /// </summary>
    public IEnumerable<int> SelectedPageIndices =>
       this.Pages.Where(p => p.PageModel != null && p.PageModel.IsSelected).Select(p => p.PageIndex);

    public IObservable<bool> CanInsert { get; }
}
