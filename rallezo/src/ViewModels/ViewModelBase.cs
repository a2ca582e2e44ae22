/*
 * Common base for view models, giving them ReactiveUI.Validation's validation support.
 */
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels;

public class ViewModelBase : ReactiveValidationObject
{
    public ViewModelBase() : base()
    {
    }
}
