// Stands in for the ReactiveUI.Validation package: the outcome of one evaluation of a rule.
using ReactiveUI.Validation.Collections;

namespace ReactiveUI.Validation.States;

public sealed class ValidationState(bool isValid, ValidationText text)
{
    public static ValidationState Valid { get; } = new(true, ValidationText.Empty);

    public bool IsValid { get; } = isValid;

    public ValidationText Text { get; } = text;
}
