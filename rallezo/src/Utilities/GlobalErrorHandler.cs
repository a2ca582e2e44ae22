/*
 * Catches exceptions from two routes. After Install, the Avalonia dispatcher's UnhandledException
 * event feeds Handle. ReactiveUI errors arrive through the static ReactiveUIErrors observer, which
 * reaches the installed instance through the static _installed field. Handle unwraps the exception
 * and returns false for errors that end the app. It ignores cancellations, logs everything else,
 * and asks the flood gate whether and how to tell the user. Notifications are posted to the UI
 * thread and chained so each one waits for the previous one. Only one instance can be installed at
 * a time.
 */
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Diagnostics;
using rallezo.Services.Results;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;

namespace rallezo.Utilities;

/// <summary>
/// Catches the exceptions nothing of the UI handled, logs them, and tells them to the user.
/// </summary>
/// <remarks>
/// What it tells the user depends on the error:
/// 
/// - a service error: it tells what the service said;
/// - errors that keep coming: it says several problems happened and suggests restarting;
/// - any other error: it says an unknown error happened;
/// - out of memory, an access violation or a native crash: it doesn't handle it, and the application ends;
/// - a cancellation: it says nothing, because the user cancelled.
/// </remarks>
public sealed class GlobalErrorHandler
{
    /// <summary>
    /// The message of the exception that is rethrown when no installed handler takes a ReactiveUI
    /// error.
    /// </summary>
    private const string UnhandledReactiveUIError = 
        "An object implementing IHandleObservableErrors (often a ReactiveCommand or ObservableAsPropertyHelper) "+ 
        "has errored, thereby breaking its observable pipeline. To prevent this, ensure the pipeline does not error, "+ 
        "or Subscribe to the ThrownExceptions property of the object in question to handle the erroneous case.";

    /// <summary>
    /// Set by Install and cleared on dispose. The static ReactiveUIErrors observer can only reach
    /// an instance through this field.
    /// </summary>
    private static GlobalErrorHandler? _installed;

    private readonly TranslationSource _translationSource;
    private readonly ILogger<GlobalErrorHandler> _logger;
    /// <summary>
    /// For each error, Next decides whether it is only logged (LogOnly), told as several problems with
    /// a restart hint (ShowRestart), or told as itself.
    /// </summary>
    private readonly ErrorFloodGate _gate;
    /// <summary>
    /// The tail of the notification chain. It starts as a completed task and is replaced only
    /// inside UI thread posts, so dialogs queue one after another.
    /// </summary>
    private Task _telling = Task.CompletedTask;

    public GlobalErrorHandler(TranslationSource translationSource, ILogger<GlobalErrorHandler> logger,
        TimeProvider clock)
    {
        _translationSource = translationSource;
        _logger = logger;
        _gate = new ErrorFloodGate(clock);
    }

    /// <summary>
    /// Starts catching, until the returned object is disposed.
    /// </summary>
    public IDisposable Install()
    {
        // Sets _installed atomically, and only if it is empty. A second Install throws and leaves
        // the first handler in place.
        if (Interlocked.CompareExchange(ref _installed, this, null) is not null)
        {
            throw new InvalidOperationException("An error handler is already installed.");
        }

        Dispatcher.UIThread.UnhandledException += OnUnhandledException;
        // ReactiveUI errors reach Handle directly only when RxState's default handler is
        // ReactiveUIErrors. Otherwise only what surfaces on the dispatcher is caught.
        if (!ReferenceEquals(RxState.DefaultExceptionHandler, ReactiveUIErrors))
        {
            _logger.LogWarning("ReactiveUI's handler for errors nothing handled isn't the app's: its errors are "+ 
                          "caught only on the UI thread.");
        }

        return System.Reactive.Disposables.Disposable.Create(() =>
        {
            Dispatcher.UIThread.UnhandledException -= OnUnhandledException;
            // Clears _installed only if it still holds this instance, so disposing a stale
            // registration can't uninstall another handler.
            Interlocked.CompareExchange(ref _installed, null, this);
        });
    }

    /// <summary>
    /// Deals with an error the UI didn't deal with; tells whether the application can go on.
    /// </summary>
    public bool Handle(Exception exception)
    {
        // Unwraps ReactiveUI's wrapper so every decision applies to the real error. For example, a
        // wrapped ServiceException keeps its own log level and message.
        Exception inner = exception is ReactiveUI.UnhandledErrorException
        { InnerException: { } wrapped } ? wrapped : exception;

        // Returning false leaves the dispatcher event unhandled, and on the ReactiveUI route it
        // leads to the rethrow, so the app ends.
        if (EndsTheApp(inner))
        {
            return false;
        }

        if (IsCancellation(inner))
        {
            try
            {
                _logger.LogDebug(inner, "Cancelled.");
            }
            catch
            {
                // the cancellation doesn't need to be logged to leave the application running.
            }

            return true;
        }

        try
        {
            // A ServiceException is logged at its own level. Every other error is logged as Error.
            _logger.Log(inner is ServiceException se ? se.Level.ToLogLevel() : LogLevel.Error, inner,
                "An unhandled error occurred.");
        }
        catch (Exception e)
        {
            TryLogWarning(e);
        }

        try
        {
            ErrorShowing showing = _gate.Next(inner);
            if (showing == ErrorShowing.LogOnly)
            {
                // the error is only logged.
            }
            else
            {
                // errors that keep coming suggest a restart; otherwise the error itself is told.
                Func<Task> tell = showing switch
                {
                    ErrorShowing.ShowRestart => () =>
                        Notifier.NotifyGenericErrors(_translationSource, new ErrorResult("SeveralProblemsRestart")),
                    _ => inner is ServiceException service
                        ? () => Notifier.NotifyGenericErrors(_translationSource, service)
                        : () => Notifier.NotifyGenericErrors(_translationSource,
                            new ErrorResult("UnknownError"))
                };
                // Handle can run on any thread, so the chain is touched only on the UI thread.
                // Each notification awaits the previous one.
                Dispatcher.UIThread.Post(() => _telling = TellAfterAsync(_telling, tell));
            }
        }
        catch (Exception e)
        {
            TryLogWarning(e);
        }

        return true;
    }

    /// <summary>
    /// Tells whether the error leaves the memory of the application broken (and the app leaves with it), in
    /// which there is no memory left to say so.
    /// </summary>
    public static bool EndsTheApp(Exception? exception) => exception switch
    {
        // the memory the application depends on is broken.
        OutOfMemoryException or AccessViolationException or SEHException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(EndsTheApp),
        not null when exception.InnerException is not null => EndsTheApp(exception.InnerException),
        _ => false
    };

    /// <summary>
    /// Tells whether the error has to do with the user cancelling something.
    /// </summary>
    public static bool IsCancellation(Exception? exception) => exception switch
    {
        OperationCanceledException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Count > 0 &&
            aggregate.InnerExceptions.All(IsCancellation),
        _ => false
    };

    /// <summary>
    /// When nothing is installed, or Handle returns false for an error that ends the app, the error
    /// is rethrown wrapped from the main thread scheduler. On the UI thread, the dispatcher route
    /// sees it again and leaves it unhandled.
    /// </summary>
    private static void OnReactiveUIError(Exception exception)
    {
        if (_installed?.Handle(exception) is true)
        {
            // the rethrow below is the safety net for an error nothing could deal with; dealing with the
            // error is the end of it.
            return;
        }

        if (Debugger.IsAttached)
        {
            Debugger.Break();
        }

        RxSchedulers.MainThreadScheduler.Schedule(exception, e => throw new ReactiveUI.UnhandledErrorException(
            UnhandledReactiveUIError, e));
    }

    private void OnUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (Handle(e.Exception))
        {
            // Left unhandled for errors that end the app, so Avalonia lets the application
            // terminate.
            e.Handled = true;
        }
    }

    private async Task TellAfterAsync(Task before, Func<Task> tell)
    {
        // TellAfterAsync catches every failure of tell, so a previous link never faults and one
        // failed notification doesn't stop later ones.
        await before;
        try
        {
            await tell();
        }
        catch (Exception e)
        {
            TryLogWarning(e);
        }
    }

    /// <summary>
    /// Logging failures are swallowed so the handler never throws while it is already dealing with
    /// an exception.
    /// </summary>
    private void TryLogWarning(Exception exception)
    {
        try
        {
            _logger.LogWarning(exception, "Could not say an unhandled error occurred.");
        }
        catch
        {
            // nothing left to do about not being able to log.
        }
    }

    /// <summary>
    /// The errors ReactiveUI didn't catch anywhere else; meant to be set as ReactiveUI's default handler in
    /// <see cref="RxState"/>.
    /// </summary>
    public static IObserver<Exception> ReactiveUIErrors { get; } = System.Reactive.Observer.Create<Exception>(
        OnReactiveUIError);
}
