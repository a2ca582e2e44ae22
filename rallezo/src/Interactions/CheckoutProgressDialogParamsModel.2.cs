/*
 * Immutable record that bundles what the checkout progress dialog receives: translations, a title,
 * its view model, a cancellation source and the operation's task.
 */
using rallezo.Lang;
using rallezo.ViewModels.Dialogs;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Interactions;

public record CheckoutProgressDialogParamsModel(TranslationSource TranslationSource, string Title, CheckoutProgressDialogViewModel DialogViewModel,
                                                CancellationTokenSource CancellationTokenSource, Task OperationTask)
{
}
