// Stands in for the ReactiveUI.Validation package: one rule as a validation context sees it.
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.States;

namespace ReactiveUI.Validation.Components.Abstractions;

public interface IValidationComponent
{
    bool IsValid { get; }

    ValidationText Text { get; }

    /// <summary>The view-model properties the rule's messages belong to; empty for a rule on the whole object.</summary>
    IReadOnlyCollection<string> PropertyNames { get; }

    /// <summary>Emits the current state on subscription and each state after it.</summary>
    IObservable<ValidationState> ValidationStatusChange { get; }
}
