using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels;

/// <summary>
/// Base class for all application ViewModels. 
/// Implements ReactiveValidationObject to enable fluent input validation.
/// </summary>
public class ViewModelBase : ReactiveValidationObject
{
}
