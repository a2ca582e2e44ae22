/*
 * Reacts to the PDF worker pool giving up: it shows an error on the UI thread once, then runs the
 * close action. Install subscribes to GaveUp and also checks HasGivenUp, so a give-up that
 * happened before Install is still reported.
 */
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Pdf;
using rallezo.Services.Results;

namespace rallezo.Utilities;

/// <summary>
/// Says that the PDF workers can't be used when the worker pool gives up starting them, instead of waiting
/// for a start that isn't coming.
/// </summary>
public sealed class PdfWorkersGaveUpHandler
{
    private readonly IPdfWorkerPoolService _pool;
    private readonly TranslationSource _translationSource;
    private readonly ILogger<PdfWorkersGaveUpHandler> _logger;
    private readonly Action _close;
    /// <summary>
    /// 0 until the first give-up is handled, then 1. Exchange lets only one caller through, even
    /// when the event and the HasGivenUp check both fire.
    /// </summary>
    private int _handled;

    public PdfWorkersGaveUpHandler(IPdfWorkerPoolService pool, TranslationSource translationSource,
        ILogger<PdfWorkersGaveUpHandler> logger, Action close)
    {
        _pool = pool;
        _translationSource = translationSource;
        _logger = logger;
        _close = close;
    }

    /// <summary>
    /// Starts saying when the pool gives up, until the returned object is disposed.
    /// </summary>
    public IDisposable Install()
    {
        _pool.GaveUp += OnGaveUp;
        // Checked after subscribing, so a give-up before or during Install is caught. The _handled
        // flag makes sure a double report shows only once.
        if (_pool.HasGivenUp)
        {
            OnGaveUp(_pool, EventArgs.Empty);
        }

        return System.Reactive.Disposables.Disposable.Create(() => _pool.GaveUp -= OnGaveUp);
    }

    private void OnGaveUp(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref _handled, 1) == 0)
        {
            Dispatcher.UIThread.Post(() => SayAndCloseAsync());
        }
    }

    private async Task SayAndCloseAsync()
    {
        try
        {
            await Notifier.NotifyGenericErrors(_translationSource, new ErrorResult("PdfWorkersCouldNotStart"));
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not say the PDF workers couldn't be started.");
        }

        // Runs even when the notification failed, because the workers can't be used either way.
        _close();
    }
}
