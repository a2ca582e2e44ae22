// Stands in for the ReactiveUI.Validation package: a view model that owns a validation context.
using ReactiveUI.Validation.Contexts;

namespace ReactiveUI.Validation.Abstractions;

public interface IValidatableViewModel
{
    ValidationContext ValidationContext { get; }
}
