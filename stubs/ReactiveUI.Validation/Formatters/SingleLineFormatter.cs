// Stands in for the ReactiveUI.Validation package: joins validation messages into one line.
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Formatters.Abstractions;

namespace ReactiveUI.Validation.Formatters;

public sealed class SingleLineFormatter(string separator = " ") : IValidationTextFormatter<string>
{
    public static SingleLineFormatter Default { get; } = new();

    public string Format(ValidationText validationText) =>
        string.Join(separator, validationText.Where(text => !string.IsNullOrEmpty(text)));
}
