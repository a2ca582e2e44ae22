// Stands in for the ReactiveUI.Validation package: a rule that re-evaluates each value its observable emits.
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Components.Abstractions;
using ReactiveUI.Validation.States;

namespace ReactiveUI.Validation.Components;

public sealed class ObservableValidation<TValue> : IValidationComponent, IDisposable
{
    // A rule counts as valid until its observable first emits.
    private readonly BehaviorSubject<ValidationState> _state = new(ValidationState.Valid);
    private readonly IDisposable _subscription;

    public ObservableValidation(
        IObservable<TValue> observable,
        Func<TValue, bool> isValidFunc,
        Func<TValue, string?> messageFunc,
        string? propertyName = null)
    {
        PropertyNames = propertyName is null ? [] : [propertyName];
        _subscription = observable
            .Select(value => isValidFunc(value)
                ? ValidationState.Valid
                : new ValidationState(false, new ValidationText([messageFunc(value) ?? string.Empty])))
            .Subscribe(_state.OnNext);
    }

    public bool IsValid => _state.Value.IsValid;

    public ValidationText Text => _state.Value.Text;

    public IReadOnlyCollection<string> PropertyNames { get; }

    public IObservable<ValidationState> ValidationStatusChange => _state.AsObservable();

    public void Dispose()
    {
        _subscription.Dispose();
        _state.OnCompleted();
        _state.Dispose();
    }
}
