/*
 * Counts the pages currently being drawn with a BehaviorSubject, so Drawn can wait for the count
 * to reach zero. Each Drawing call adds one, and disposing its handle subtracts one.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace rallezo.ViewModels.Pages;

/// <summary>
/// Tracks the pages currently being drawn, so callers can wait until no page
/// is being drawn.
/// </summary>
public sealed class ShownPagesDrawing
{
    public static TimeSpan DrawAheadAfter { get; } = TimeSpan.FromMilliseconds(300);

    private readonly object _gate = new();
    private readonly BehaviorSubject<int> _drawing = new(0);

    /// <summary>
    /// Marks a page as being drawn; dispose to mark it as done.
    /// </summary>
    public IDisposable Drawing()
    {
        Change(1);
        return Disposable.Create(() => Change(-1));
    }

    /// <summary>
    /// Emits once when no page is being drawn (immediately when none is).
    /// </summary>
    public IObservable<Unit> Drawn =>
        _drawing.Where(count => count == 0).Take(1).Select(_ => Unit.Default);

    private void Change(int by)
    {
        lock (_gate)
        {
            // The lock makes reading and publishing one step. Without it, two pages finishing
            // together from a count of 2 could both read 2 and publish 1, leaving the count stuck
            // and Drawn never firing.
            _drawing.OnNext(_drawing.Value + by);
        }
    }
}
