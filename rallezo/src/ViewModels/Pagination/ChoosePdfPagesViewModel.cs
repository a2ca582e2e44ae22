/*
 * Lists thumbnails of one PDF file's pages for the user to tick before inserting them. SetPages
 * fills the list and starts rendering each thumbnail. The constructor's change-set pipelines watch
 * that same collection, so selection changes drive CanInsert and AllChecked, and
 * SelectedPageIndices reads the ticked positions on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

public class ChoosePdfPagesViewModel : ReactiveObject
{
    private readonly IServiceProvider _serviceProvider;
    private ObservableAsPropertyHelper<bool> _allChecked;
    private ObservableCollection<PageThumbnailViewModel> _pages = new ObservableCollection<PageThumbnailViewModel>();

    public ChoosePdfPagesViewModel(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;

        // Emits true while at least one page is selected; a page whose model is null counts as
        // unselected here.
        CanInsert = this.Pages
            .ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .ToCollection()
            .Select(pages => pages.Where(pageViewModel => pageViewModel.PageModel is not null && pageViewModel.PageModel.IsSelected).Count() > 0);

        // The boolean argument becomes every page's selection state.
        SelectAllCommand = ReactiveCommand.Create<bool>(SelectAll);

        // An empty list reports false, not all checked.
        _allChecked = this.Pages
            .ToObservableChangeSet()
            .AutoRefresh(p => p.PageModel.IsSelected)
            .QueryWhenChanged(q => q.Any() && q.All(p => p.PageModel.IsSelected))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(AllChecked));
    }

    public ObservableCollection<PageThumbnailViewModel> Pages
    {
        get => _pages;
        set => this.RaiseAndSetIfChanged(ref _pages, value);
    }

    /// <summary>
    /// Each page gets its zero-based position in the file through PageModelWithIndex and starts
    /// rendering at once. The existing collection is cleared and refilled instead of replaced, so
    /// the constructor's subscriptions, which watch this instance, keep working.
    /// </summary>
    public void SetPages(IFile fileModel)
    {
        var thumbnailViewModels = fileModel.PageModels
            .Select((PageModel pm, int index) =>
            {
                var pageModelWithIndex = new PageModelWithIndex(pm, index);
                var thumbnailViewModel = ActivatorUtilities.CreateInstance<PageThumbnailViewModel>(
                    _serviceProvider,
                    fileModel,
                    pageModelWithIndex);
                thumbnailViewModel.StartImageRender();
                return thumbnailViewModel;
            })
            .ToObservableCollection();

        this.Pages.Clear();
        this.Pages.AddRange(thumbnailViewModels);
    }

    public ICommand SelectAllCommand { get; set; }

    private void SelectAll(bool isChecked)
    {
        foreach (PageThumbnailViewModel page in this.Pages)
        {
            page.PageModel.IsSelected = isChecked;
        }
    }

    public bool AllChecked => _allChecked.Value;

    /// <summary>
    /// Evaluated anew on each enumeration, in list order.
    /// </summary>
    public IEnumerable<int> SelectedPageIndices =>
        this.Pages
            .Where(p => p.PageModel != null && p.PageModel.IsSelected)
            .Select(p => p.PageIndex);

    public IObservable<bool> CanInsert { get; }
}
