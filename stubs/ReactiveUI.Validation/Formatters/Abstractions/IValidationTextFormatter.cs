// Stands in for the ReactiveUI.Validation package: turns validation messages into one value.
using ReactiveUI.Validation.Collections;

namespace ReactiveUI.Validation.Formatters.Abstractions;

public interface IValidationTextFormatter<out T>
{
    T Format(ValidationText validationText);
}
