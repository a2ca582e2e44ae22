// Stands in for the ReactiveUI.Validation package: a ReactiveObject with a validation context that reports its
// rules' messages per property through INotifyDataErrorInfo, which Avalonia shows beside the bound controls.
using System.Collections;
using System.ComponentModel;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Components.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Formatters;
using ReactiveUI.Validation.Formatters.Abstractions;

namespace ReactiveUI.Validation.Helpers;

public abstract class ReactiveValidationObject : ReactiveObject, IValidatableViewModel, INotifyDataErrorInfo, IDisposable
{
    private readonly IValidationTextFormatter<string> _formatter = SingleLineFormatter.Default;
    private readonly IDisposable _statusSubscription;

    protected ReactiveValidationObject()
    {
        ValidationContext = new ValidationContext();
        _statusSubscription = ValidationContext.ValidationStatusChange.Subscribe(OnValidationStatusChange);
    }

    public ValidationContext ValidationContext { get; }

    public bool HasErrors => !ValidationContext.IsValid;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// The messages of the failing rules on <paramref name="propertyName"/>, one string per rule; with no name, those of
    /// every failing rule.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName) =>
        ValidationContext.Validations
            .Where(v => !v.IsValid && (string.IsNullOrEmpty(propertyName) || v.PropertyNames.Contains(propertyName)))
            .Select(v => _formatter.Format(v.Text))
            .ToArray();

    private void OnValidationStatusChange(IValidationComponent validation)
    {
        this.RaisePropertyChanged(nameof(HasErrors));
        foreach (var propertyName in validation.PropertyNames)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _statusSubscription.Dispose();
            ValidationContext.Dispose();
        }
    }
}
