// Stands in for the ReactiveUI.Validation package: holds a view model's rules and aggregates their validity and messages.
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Components.Abstractions;

namespace ReactiveUI.Validation.Contexts;

public class ValidationContext : ReactiveObject, IDisposable
{
    private readonly object _gate = new();
    private readonly List<IValidationComponent> _validations = [];
    private readonly List<IDisposable> _subscriptions = [];
    private readonly BehaviorSubject<bool> _valid = new(true);
    private readonly Subject<IValidationComponent> _statusChange = new();
    private bool _isValid = true;

    /// <summary>True while every rule passes.</summary>
    public bool IsValid
    {
        get => _isValid;
        private set => this.RaiseAndSetIfChanged(ref _isValid, value);
    }

    /// <summary>Emits the current validity on subscription, then each change of it.</summary>
    public IObservable<bool> Valid => _valid.DistinctUntilChanged();

    /// <summary>Emits the rule whose state was just evaluated.</summary>
    public IObservable<IValidationComponent> ValidationStatusChange => _statusChange.AsObservable();

    /// <summary>The messages of the failing rules, in the order the rules were added.</summary>
    public ValidationText Text
    {
        get
        {
            lock (_gate)
            {
                return new ValidationText(_validations.Where(v => !v.IsValid).SelectMany(v => v.Text).ToList());
            }
        }
    }

    public IReadOnlyList<IValidationComponent> Validations
    {
        get
        {
            lock (_gate)
            {
                return _validations.ToList();
            }
        }
    }

    public void Add(IValidationComponent validation)
    {
        lock (_gate)
        {
            _validations.Add(validation);
        }

        // The component replays its current state, so the context is up to date once this returns.
        var subscription = validation.ValidationStatusChange.Subscribe(_ => OnStatusChange(validation));
        lock (_gate)
        {
            _subscriptions.Add(subscription);
        }
    }

    private void OnStatusChange(IValidationComponent validation)
    {
        bool isValid;
        lock (_gate)
        {
            isValid = _validations.All(v => v.IsValid);
        }

        IsValid = isValid;
        _valid.OnNext(isValid);
        _statusChange.OnNext(validation);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        List<IDisposable> owned;
        lock (_gate)
        {
            owned = [.. _subscriptions, .. _validations.OfType<IDisposable>()];
            _subscriptions.Clear();
            _validations.Clear();
        }

        owned.ForEach(d => d.Dispose());
        _statusChange.OnCompleted();
        _valid.OnCompleted();
    }
}
