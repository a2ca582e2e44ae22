/*
 * Bundles a checkout progress dialog's translations, title, view model, cancellation source and
 * running operation task.
 */
using System.Threading;
using rallezo.Lang;
using rallezo.ViewModels.Dialogs;

namespace rallezo.Interactions;

public record CheckoutProgressDialogParamsModel(TranslationSource TranslationSource, string Title, CheckoutProgressDialogViewModel DialogViewModel, CancellationTokenSource CancellationTokenSource, Task OperationTask);
