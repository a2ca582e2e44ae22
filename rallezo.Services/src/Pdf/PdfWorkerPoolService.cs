/*
 * Runs a fixed-size pool of PDF worker processes. The constructor starts PoolSize workers, and
 * QueueRequestAsync takes one from the idle queue, sends the request, then either puts the worker
 * back or replaces it if it exited or hung, trying up to three times. Lost workers go through
 * ReplaceStoppedWorker into StartMissingWorkers, where FillPool starts new ones outside the lock
 * and, after a failed start, sets a one-shot timer whose delay doubles each time. After MaxStarts
 * failed starts in a row the pool carries on with the workers it has, or gives up and raises
 * GaveUp when it has none. All replacement state is guarded by _starting, and token cancellations
 * and the event are collected in an Action that runs only after the lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using rallezo.Infrastructure.Collections;
using rallezo.Services.Exceptions;
using rallezo.Shared;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;

namespace rallezo.Services.Pdf;

public class PdfWorkerPoolService : IPdfWorkerPoolService, IDisposable
{
    /// The number of failed starts in a row after which the pool goes on without the missing workers,
    /// or is given up on when it has none left.
    public const int MaxStarts = 5;

    private readonly IPdfWorkerFactory _workerFactory;
    private readonly ILogger<PdfWorkerPoolService> _logger;
    private readonly TimeProvider _clock;

    // Every worker currently in the pool, by the worker's process id, whether or not it is
    // in _availableWorkers.
    private readonly ConcurrentDictionary<int, IPdfWorker> _allWorkers = new();

    /// <summary>
    /// Holds only idle workers. A worker taken by a request stays out of this queue until that
    /// request's finally block puts it back or replaces it.
    /// </summary>
    private readonly AsyncQueue<IPdfWorker> _availableWorkers;
    /// <summary>
    /// Goes from 0 to 1 once, through Interlocked.Exchange in Dispose, and is read with
    /// Volatile.Read elsewhere. Every path that adds or returns a worker checks it again after any
    /// wait.
    /// </summary>
    private int _isDisposed;

    // Guards everything the replacement of lost worker processes changes, and the giving-up.
    private readonly object _starting = new();

    // How many starts in a row have failed.
    private int _failedStarts;

    // How many times a process could not be started or stopped while idle. A filling pass
    // stops when this changes under it.
    private int _failures;

    // The reason of the last failure, and the timer that asks for the missing processes again.
    private Exception? _startFailure;
    private ITimer? _retry;

    // The pool is being filled right now.
    private bool _filling;

    // How many processes the pool goes on without.
    private int _doneWithout;

    // Announced, once, as the pool is given up on for good.
    public event EventHandler? GaveUp;

    // Cancelled when nothing is left running in the pool, so a request waiting for a process
    // is released.
    private CancellationTokenSource _noneRunning = new();

    // Set once the pool has been given up on for good.
    private bool _gaveUp;
    /// <summary>
    /// The most tries one request gets in QueueRequestAsync. ShouldTryAgain compares against it as
    /// well.
    /// </summary>
    private const int MaxAttempts = 3;

    public PdfWorkerPoolService(
        IPdfWorkerFactory workerFactory,
        ILogger<PdfWorkerPoolService> logger,
        TimeProvider clock)
    {
        _workerFactory = workerFactory;
        _logger = logger;
        _clock = clock;
        _availableWorkers = new AsyncQueue<IPdfWorker>();

        // Starts happen synchronously here, outside FillPool, so a failing Start throws out of the
        // constructor instead of counting toward _failedStarts.
        try
        {
            for (var i = 0; i < _workerFactory.PoolSize; i++)
            {
                CreateAndAddWorker();
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    // Whether the pool has been given up on for good: every process has been lost and none
    // could be started again.
    public bool HasGivenUp
    {
        get
        {
            lock (_starting)
            {
                return _gaveUp;
            }
        }
    }

    /// Returns null in design mode, where no worker process is started.
    private IPdfWorker? CreateAndAddWorker()
    {
        if (Design.IsDesignMode)
        {
            return null;
        }

        var worker = _workerFactory.Start();
        // The worker is listed before its Exited handler is attached and before it is queued, so
        // ReplaceStoppedWorker can find it by process id whenever it exits.
        _allWorkers.TryAdd(worker.ProcessId, worker);
        worker.Exited += (_, _) => ReplaceStoppedWorker(worker);
        _availableWorkers.Enqueue(worker);

        return worker;
    }

    public async Task<PDFResponse> QueueRequestAsync(PDFRequest request)
    {
        if (Volatile.Read(ref _isDisposed) != 0)
        {
            throw new ObjectDisposedException(nameof(PdfWorkerPoolService));
        }

        Exception? lastException = null;
        var stops = 0;
        var hung = false;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                _logger.LogWarning("Retrying processing - attempt {attempt}", attempt);
            }

            // Waits for an idle worker. Null means none is running and none is being restarted.
            // The error then carries the last exception from this request or, on a first attempt,
            // the pool's last start failure.
            var worker = await TakeRunningWorkerAsync();
            if (worker is null)
            {
                var why = lastException ?? StartFailure;
                _logger.LogWarning(why, "No PDF worker is running to do a request.");
                throw new InvalidOperationServiceException(
                    why, "SomethingWentWrongRenderingPage");
            }

            try
            {
                var response = await worker.SendCommandAsync(request);
                // If this worker was started after the last failure, answering resets the
                // failed-start count.
                Answered(worker);
                return response;
            }
            catch (FileMissingServiceException e)
            {
                // A missing file is a fault of the request, not of the worker. The worker counts
                // as having answered, the error is rethrown without a retry, and the finally block
                // still returns the worker to the queue.
                Answered(worker);
                _logger.LogInformation("The file {FileName} has been moved or deleted.", Path.GetFileName(e.FilePath));
                throw;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Error sending command");
                lastException = e;

                // Count the workers that stopped, and note whether this one hung.
                if (e is PdfWorkerStoppedServiceException)
                {
                    stops++;
                    // A stop caused by a TimeoutException marks this worker as hung. The finally
                    // block then stops the process itself unless it has already exited.
                    hung = e.InnerException is TimeoutException;
                }

                // Example: attempt 1 stops one worker (stops 1) and attempt 2 stops another (stops
                // 2), so ShouldTryAgain(2, 2) is false and the loop breaks. With other errors the
                // request runs up to attempt 3.
                if (!ShouldTryAgain(attempt, stops))
                {
                    break;
                }
            }
            finally
            {
                // Return a healthy worker to the pool; one that exited or hung is replaced.
                if (Volatile.Read(ref _isDisposed) != 0)
                {
                   // Once the pool is disposed, the worker is removed and stopped rather than
                   // queued again.
                   _allWorkers.TryRemove(worker.ProcessId, out _);
                   StopWorker(worker);
                }
                else if (worker.HasExited)
                {
                    ReplaceStoppedWorker(worker);
                }
                else if (hung)
                {
                    // Reset, because hung is only reassigned by a later stop. Without this, a
                    // later attempt that failed in some other way would kill its healthy worker.
                    hung = false;
                    StopWorker(worker);
                    // The process is stopped first. ReplaceStoppedWorker then drops it from
                    // _allWorkers and starts a replacement at once, because the worker has a last
                    // request.
                    ReplaceStoppedWorker(worker);
                }
                else
                {
                    _availableWorkers.Enqueue(worker);
                }
            }
        }

        var exception = new InvalidOperationServiceException(lastException, "SomethingWentWrongRenderingPage");
        _logger.LogError(lastException, "Something went wrong rendering a page");
        throw exception;
    }

    // Whether a failed request should be tried again. A worker that stops answering is given
    // another chance, but a request that stops two workers is not retried.
    public static bool ShouldTryAgain(int attempt, int stops) => attempt < MaxAttempts && stops < 2;

    /// Null once no worker is running and none is being started again.
    /// Otherwise the next worker that is available, replacing any that have exited on the way.
    private async Task<IPdfWorker?> TakeRunningWorkerAsync()
    {
        while (true)
        {
            CancellationToken noneRunning;
            lock (_starting)
            {
                // NoneRunning and the token are read under one lock. A request is therefore either
                // told at once that nothing runs, or waits on the token that LetGoIfNoneRunning
                // cancels when that becomes true.
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);
                if (NoneRunning)
                {
                    return null;
                }

                noneRunning = _noneRunning.Token;
            }

            IPdfWorker worker;
            try
            {
                worker = await _availableWorkers.DequeueAsync(noneRunning);

            }
            catch (OperationCanceledException)
            {
                // Cancellation means the pool just became empty, or was disposed. The next pass
                // then returns null, throws ObjectDisposedException, or picks up a fresh token if
                // a worker has come back.
                continue;
            }

            if (!worker.HasExited)
            {
                return worker;
            }

            // An exited worker found in the queue is replaced, and the loop waits for another.
            ReplaceStoppedWorker(worker);
        }
    }

    /// Removes a worker whose process has exited from the pool and starts missing workers.
    /// An idle worker that stopped counts as a failure when no retry is scheduled.
    private void ReplaceStoppedWorker(IPdfWorker worker)
    {
        // Only the caller that removes the worker from _allWorkers goes on. A worker reported both
        // by its Exited event and by a request is therefore handled once.
        if (Volatile.Read(ref _isDisposed) != 0 || !_allWorkers.TryRemove(worker.ProcessId, out _))
        {
            return;
        }

        // Exit code and last request are read before Dispose, since they are needed for the log
        // and for the decision below.
        var exitCode = worker.ExitCode;
        var lastRequest = worker.LastRequest;
        _logger.LogError(
            "PDF worker process {ProcessId} stopped unexpectedly (exit code {ExitCode}); its last request: {Request}.",
            worker.ProcessId, exitCode?.ToString() ?? "unknown",
            lastRequest is null ? "none" : $"{lastRequest.Command} on {Path.GetFileName(WorkerConnection.FilePathOf(lastRequest))}{PageOf(lastRequest)}");
        worker.Dispose();

        lock (_starting)
        {
            _startedSinceFailure.Remove(worker.ProcessId);

            if (lastRequest is null && _retry is null)
            {
                // Failed also changes _failures, which makes any FillPool pass that is running now
                // stop and wait.
                Failed(new PdfWorkerStoppedServiceException(exitCode ?? -1));
            }
        }

        // A worker lost on a request is replaced at once; otherwise after the retry delay.
        StartMissingWorkers(lastRequest is not null);
    }

    // The wait before the next start, doubling with every failed start.
    public static TimeSpan RetryDelay(int failedStarts) =>
        failedStarts == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(1 << (failedStarts - 1));

    /// Brings the pool back to its size, or, when it cannot, goes on without the missing
    /// workers (<see cref="DoWithoutMissing"/>), or gives up. With <paramref name="now"/> the
    /// workers are started at once rather than on the retry timer. Nothing is announced from under the lock.
    private void StartMissingWorkers(bool now)
    {
        Action? after = null;
        try
        {
            // after is run in finally, so tokens already swapped out are cancelled and GaveUp is
            // raised even if FillPool throws. Running it here keeps the woken requests and event
            // handlers outside _starting.
            FillPool(now, out after);
        }
        finally
        {
            after?.Invoke();
        }
    }

    /// Fills the pool; what is to be announced afterwards, outside <see cref="_starting"/>,
    /// is handed back in <paramref name="after"/>.
    private void FillPool(bool now, out Action? after)
    {
        after = null;

        int tick;
        lock (_starting)
        {
            // Nothing is started when the pool is disposed, has given up, is already being filled
            // by another pass, or has a retry pending that this call may not bypass. Requests may
            // still be waiting, so the empty-pool check still runs.
            if (Volatile.Read(ref _isDisposed) != 0 || _gaveUp || _filling
                || (_retry != null && !now))
            {
                LetGoIfNoneRunning(ref after);
                return;
            }

            if (_failedStarts >= MaxStarts)
            {
                DoWithoutMissing(out after);
                return;
            }

            // After a failure, only the timer or the loss of a busy worker (now) may start workers
            // at once. An idle loss schedules the backoff instead.
            if (_failedStarts > 0 && !now)
            {
                WaitToRetry();
                LetGoIfNoneRunning(ref after);
                return;
            }

            _filling = true;
            // A snapshot of _failures. The loop can then notice a failure recorded elsewhere, such
            // as an idle worker dying, while it is starting workers.
            tick = _failures;
        }

        // Outside the lock, so starting a worker does not happen under it.
        while (true)
        {
            lock (_starting)
            {
                if (_failures != tick && Volatile.Read(ref _isDisposed) == 0)
                {
                    // Something failed meanwhile: stop filling and wait before trying again.
                    _filling = false;
                    if (_failedStarts >= MaxStarts)
                    {
                        DoWithoutMissing(out after);
                        return;
                    }

                    if (_retry is null)
                    {
                        WaitToRetry();
                    }

                    LetGoIfNoneRunning(ref after);
                    return;
                }

                // The target shrinks by _doneWithout. With PoolSize 5 and 2 done without, filling
                // stops at 3 workers.
                if (Volatile.Read(ref _isDisposed) != 0 || _allWorkers.Count >= _workerFactory.PoolSize - _doneWithout)
                {
                    _filling = false;
                    return;
                }
            }

            try
            {
                // Runs without the lock, so requests and exit handlers are not blocked while a
                // process starts. The new worker is already queued and may take a request before
                // it is recorded below.
                var worker = CreateAndAddWorker();
                lock (_starting)
                {
                    if (worker is not null && Volatile.Read(ref _isDisposed) == 0)
                    {
                        // Still not known to have done useful work.
                        _startedSinceFailure.Add(worker.ProcessId);
                        // Loops to start the next missing worker. It is recorded so that its first
                        // answer proves starts work again.
                        continue;
                    }

                    // Reached in design mode, where the worker is null, or when the pool was
                    // disposed during the start.
                    _filling = false;
                }

                // Disposed while the worker was starting: stop it.
                if (worker is not null && _allWorkers.TryRemove(worker.ProcessId, out _))
                {
                    StopWorker(worker);
                }
            }
            catch (Exception e)
            {
                lock (_starting)
                {
                    _filling = false;
                    // A failed start adds one to _failedStarts. On the fifth failure in a row the
                    // pool stops trying and shrinks instead of scheduling a timer.
                    Failed(e);
                    if (_failedStarts >= MaxStarts)
                    {
                        DoWithoutMissing(out after);
                        return;
                    }
                    
                    _logger.LogWarning(
                        e,
                        "Could not start a PDF worker process (try {Try} of {Tries}).",
                        _failedStarts, MaxStarts);
                    if (_retry is null)
                    {
                        WaitToRetry();
                    }

                    LetGoIfNoneRunning(ref after);
                }
            }

            // Only the continue after a successful start loops. Every other path ends the pass.
            return;
        }
    }

    /// <summary>
    /// Records a failed start. The change to _failures halts a running FillPool pass. Clearing
    /// _startedSinceFailure means only workers started after this failure can reset the count.
    /// </summary>
    private void Failed(Exception why)
    {
        _failedStarts++;
        _failures++;
        _startFailure = why;
        _startedSinceFailure.Clear();
    }

    // Workers started since the last failure that have not answered a request yet; one of them
    // answering resets the failed starts.
    private readonly HashSet<int> _startedSinceFailure = new();

    /// <summary>
    /// The delay is RetryDelay(_failedStarts): 1, 2, 4 and 8 seconds after the first to fourth
    /// failures in a row. The timer fires once, because its period is infinite.
    /// </summary>
    private void WaitToRetry() => _retry = _clock.CreateTimer(_ => Retry(), null, RetryDelay(_failedStarts), Timeout.InfiniteTimeSpan);

    private void Retry()
    {
        lock (_starting)
        {
            // The timer is cleared before StartMissingWorkers runs, so FillPool no longer sees a
            // pending retry.
            _retry?.Dispose();
            _retry = null;
        }

        StartMissingWorkers(true);
    }

    /// <summary>
    /// Goes on without the workers that could not be started, stopping the retries. When no
    /// worker is left at all, the pool is given up on for good and <see cref="GaveUp"/> is
    /// announced afterwards.
    /// </summary>
    private void DoWithoutMissing(out Action? after)
    {
        after = null;
        // Assigned, not added, because _allWorkers already reflects earlier shrinking. For
        // example, PoolSize 5 with 3 workers left gives 2, so later fills aim for 3. Resetting
        // _failedStarts gives a later loss a fresh set of tries.
        _doneWithout = _workerFactory.PoolSize - _allWorkers.Count;
        _failedStarts = 0;
        _retry?.Dispose();
        _retry = null;

        if (!_allWorkers.IsEmpty)
        {
            _logger.LogError(_startFailure,
                "Could not start a PDF worker process after {Tries} tries; carrying on with {Workers} of {PoolSize}.",
                MaxStarts, _allWorkers.Count, _workerFactory.PoolSize);
            return;
        }

        _gaveUp = true;
        _logger.LogError(_startFailure, "Could not start a PDF worker process after {Tries} tries; giving up.", MaxStarts);
        LetGoIfNoneRunning(ref after);
        // Appended after the token cancellation, so waiting requests are released before GaveUp
        // handlers run.
        after += () => GaveUp?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When nothing is running, replaces <see cref="_noneRunning"/> and cancels the old one
    /// afterwards, releasing the requests waiting for a worker.
    /// </summary>
    private void LetGoIfNoneRunning(ref Action? after)
    {
        if (!NoneRunning)
        {
            return;
        }

        var tokenSource = _noneRunning;
        // The source is swapped before the old one is cancelled. Requests that loop back then read
        // a fresh token, and the cancellation releases only those already waiting.
        _noneRunning = new CancellationTokenSource();

        after += tokenSource.Cancel;
    }

    // No worker is in the pool, and the missing ones are waiting on a retry or have been given up on.
    private bool NoneRunning => _allWorkers.IsEmpty && (_retry != null || _gaveUp);

    // The reason the last start failed.
    private Exception? StartFailure
    {
        get
        {
            lock (_starting)
            {
                return _startFailure;
            }
        }
    }

    /// A worker started since the last failure answered a request, so starting works again.
    private void Answered(IPdfWorker worker)
    {
        lock (_starting)
        {
            if (_startedSinceFailure.Contains(worker.ProcessId))
            {
                // Example: after two failed starts, a worker started since the second one answers,
                // so _failedStarts returns to 0 and the next fill starts without delay.
                _failedStarts = 0;
            }
        }
    }

    /// <summary>
    /// Page indices are 0-based, and the log shows them 1-based.
    /// </summary>
    private static string PageOf(PDFRequest request) => request switch
    {
        RenderPageRequest r => $", page {r.PageIndex + 1}",
        DeskewPageRequest d => $", page {d.PageIndex + 1}",
        _ => ""
    };

    public void Dispose()
    {
        // Only the first call goes on.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        CancellationTokenSource noneRunning;
        lock (_starting)
        {
            // The timer is stopped under the lock, so no retry begins afterwards. The token is
            // then cancelled outside the lock, and waiting requests wake to throw
            // ObjectDisposedException.
            _retry?.Dispose();
            _retry = null;
            noneRunning = _noneRunning;
        }

        noneRunning.Cancel();
        _logger.LogInformation("Stopping {WorkerCount} PDF worker process(es).", _allWorkers.Count);
        // Workers busy with a request are still listed in _allWorkers, so they are stopped here
        // too.
        foreach (var worker in _allWorkers.Values)
        {
            StopWorker(worker);
        }

        _allWorkers.Clear();
    }

    private void StopWorker(IPdfWorker worker)
    {
        try
        {
            try
            {
                // Stop returns false when the process outlasts its timeout. That is only logged,
                // and the worker is still disposed.
                if (!worker.Stop())
                {
                    _logger.LogWarning("PDF worker process {ProcessId} did not exit within the timeout.", worker.ProcessId);
                }
            }
            catch (InvalidOperationException)
            {
                // Already exited.
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Could not stop PDF worker process {ProcessId}.", worker.ProcessId);
            }
        }
        finally
        {
            // Dispose always runs, whether Stop succeeded, timed out or threw.
            worker.Dispose();
        }
    }
}
