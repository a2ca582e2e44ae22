/*
 * Declares a ReactiveUI user control whose ViewModel property is typed PrintingViewModel.
 */
using rallezo.ViewModels;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{
}
