/*
 * Stands in for the IScheduler overloads the code used before ReactiveUI 26, whose schedulers
 * (RxSchedulers.MainThreadScheduler, TaskpoolScheduler) are now ISequencer: ObserveOn takes a
 * sequencer and hands on to ReactiveUI's own ObserveOn, which delivers every value. Being in the root namespace, it is
 * found from every file of the app without a using.
 */
using ReactiveUI.Primitives.Concurrency;

namespace rallezo;

public static class SequencerObservableExtensions
{
    public static IObservable<T> ObserveOn<T>(this IObservable<T> source, ISequencer sequencer) =>
        ReactiveUI.Primitives.LinqExtensions.ObserveOn(source, sequencer);

    public static IObservable<T> ObserveOnSequencer<T>(this IObservable<T> source, ISequencer sequencer) =>
        ReactiveUI.Primitives.LinqExtensions.ObserveOn(source, sequencer);
}
