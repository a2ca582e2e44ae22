// Stands in for the ReactiveUI.Validation package: the handle a ValidationRule call returns.
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Components.Abstractions;

namespace ReactiveUI.Validation.Helpers;

public sealed class ValidationHelper(IValidationComponent validation)
{
    public bool IsValid => validation.IsValid;

    public ValidationText Message => validation.Text;
}
