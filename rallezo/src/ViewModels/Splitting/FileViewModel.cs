/*
 * Builds one splittable thumbnail view model per page of a file, in page order, and derives Parts
 * from the pages whose IsFirstPageOfFile mark is set. Any change to that collection, or to any
 * page's mark, recomputes Parts from the whole collection. Image loading and release are forwarded
 * to each page.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System.Linq;
using System.Collections.Generic;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using DynamicData;

namespace rallezo.ViewModels.Splitting;

public class FileViewModel : ReactiveObject, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly CompositeDisposable _disposables = new ();

    public FileViewModel(IFile fileModel, IServiceProvider serviceProvider)
    {
        _fileModel = fileModel;
        _serviceProvider = serviceProvider;

        // Each page model is paired with its zero-based position, so the third page gets index 2.
        // The service provider supplies the page's other constructor arguments, while the file and
        // the indexed page are passed explicitly.
        _pages = fileModel.PageModels
            .Select((pm, index) => new PageModelWithIndex(pm, index))
            .Select(pm => ActivatorUtilities.CreateInstance<SplittablePageThumbnailViewModel>(_serviceProvider, fileModel, pm))
            .ToObservableCollection();

        // AutoRefresh re-emits the collection whenever a page's IsFirstPageOfFile changes. The
        // indices of the marked pages and the total page count then go to SplitRanges.For.
        this
            ._pages
            .ToObservableChangeSet()
            .AutoRefresh(p => p.IsFirstPageOfFile)
            .ToCollection()
            .Select(pages => SplitRanges.For(pages.Where(p => p.IsFirstPageOfFile).Select(p => p.PageIndex), pages.Count))
            .ToProperty(this, x => x.Parts, out _parts)
            .DisposeWith(_disposables);
    }

    public IReadOnlyList<(int StartExclusive, int EndInclusive)> Parts => _parts.Value;

    public IFile File => _fileModel;

    public string FullFileName => _fileModel.FullFileName;

    public ObservableCollection<SplittablePageThumbnailViewModel> Pages
    {
        get => _pages;
    }

    public void StartImagesRender()
    {
        foreach (var page in _pages)
        {
            page.StartImageRender();
        }
    }

    public void ReleaseImages()
    {
        foreach (var page in _pages)
        {
            page.UnloadThumbnail();
        }
    }

    public void Dispose()
    {
        // The Parts pipeline is disposed first, then the pages, which this object created in its
        // constructor.
        _disposables.Dispose();

        foreach (var page in this.Pages)
        {
            page.Dispose();
        }
    }

    private readonly IFile _fileModel;

    private ObservableCollection<SplittablePageThumbnailViewModel> _pages;
    private readonly ObservableAsPropertyHelper<IReadOnlyList<(int StartExclusive, int EndInclusive)>> _parts;
}
