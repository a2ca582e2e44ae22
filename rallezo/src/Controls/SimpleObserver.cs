/*
 * Adapts a delegate to IObserver<T>: each OnNext value goes to the listener, while completion and
 * error notifications do nothing.
 */
using System;

namespace rallezo.Controls;

internal class SimpleObserver<T> : IObserver<T>
{
    private readonly Action<T> _listener;

    public SimpleObserver(Action<T> listener)
    {
        _listener = listener;
    }

    public void OnCompleted()
    {

    }

    public void OnError(Exception error)
    {

    }

    public void OnNext(T value)
    {
        _listener.Invoke(value);
    }
}
