/*
 * Connects the main window to the view model's interactions so that dialogs and pickers open in
 * response to view model requests. Each handler builds an FAContentDialog, shows it and returns
 * the button result, or returns the picker result, through the interaction output. A single-slot
 * semaphore makes general message dialogs and the discard-changes prompt wait for each other, so
 * only one of them is open at a time. The settings, progress and loading dialogs are driven by
 * state they receive: a command's CanExecute stream, an operation task with its cancellation
 * source, and a loading action whose outcome changes the open dialog's header.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Media.Animation;
using FluentAvalonia.UI.Windowing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using rallezo.Controls;
using rallezo.Extensions;
using rallezo.Helpers;
using rallezo.Interactions;
using rallezo.Models;
using rallezo.ViewModels;
using rallezo.ViewModels.Actions;
using rallezo.ViewModels.ChannelLegends;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.ImageAnalysings;
using rallezo.ViewModels.Measurements;
using rallezo.ViewModels.Playback;
using rallezo.ViewModels.Reports;
using rallezo.ViewModels.Settings;
using rallezo.Views.Dialogs;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Splat;

namespace rallezo.Views
{
    public partial class MainWindow : ReactiveAppWindow<MainWindowViewModel>
    {
        /// <summary>
        /// Handlers are registered only while the window is active, because the view model is
        /// reached through ViewModel, which is set by then.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Registrations added to disposables are removed when the window deactivates, so a
            // later activation does not leave two handlers on the same interaction.
            this.WhenActivated((CompositeDisposable disposables) =>
            {
                this.ViewModel!.ConfirmContentDialogInteraction.RegisterHandler(ConfirmContentDialogInteractionAction).DisposeWith(disposables);
                this.ViewModel!.ContentAboutDialogInteraction.RegisterHandler(ShowAboutContentDialogAction).DisposeWith(disposables);
                // The settings request arrives as one parameter object and is unpacked into the
                // separate arguments the helper takes. The helper's result becomes the interaction
                // output.
                this.ViewModel!.ConfirmSettingsContentDialogInteraction.RegisterHandler(async interaction =>
                {
                    var result = await ShowSettingContentDialogAction(interaction.Input.TranslationSource, interaction.Input.PrimaryButtonText, interaction.Input.SecondaryButtonText, interaction.Input.CloseButtonText, interaction.Input.DefaultButton, interaction.Input.Content);
                    interaction.SetOutput(result);
                }).DisposeWith(disposables);
                this.ViewModel!.ConfirmProjectImportDialogInteraction.RegisterHandler(ShowProgressDialogForImportAction).DisposeWith(disposables);
                this.ViewModel!.LoadingInteraction.RegisterHandler(ShowLoadingDialogAction).DisposeWith(disposables);
                this.ViewModel!.OpenFileInteraction.RegisterHandler(async interaction =>
                {
                    // GetTopLevel gives null when the window has no top level. The handler then
                    // answers with null, so the caller gets an output instead of waiting forever.
                    var topLevel = GetTopLevel(this);
                    if(topLevel == null)
                    {
                        interaction.SetOutput(null);
                        return;
                    }
                    // The picker options come straight from the view model, and the platform
                    // storage provider's result is passed back unchanged.
                    var result = await topLevel.StorageProvider.OpenFilePickerAsync(interaction.Input);
                    interaction.SetOutput(result);
                }).DisposeWith(disposables);
                this.ViewModel!.OpenFolderInteraction.RegisterHandler(async interaction =>
                {
                    var topLevel = GetTopLevel(this);
                    if(topLevel is null)
                    {
                        interaction.SetOutput(null);
                        return;
                    }

                    var result = await topLevel.StorageProvider.OpenFolderPickerAsync(interaction.Input);
                    interaction.SetOutput(result);
                }).DisposeWith(disposables);
            });
        }
        /// <summary>
        /// Starts with one free slot. Each general message dialog and each discard-changes prompt
        /// takes the slot while it is open, so a second request waits until the first dialog
        /// closes.
        /// </summary>
        private readonly SemaphoreSlim _messageTurn = new(1, 1);
        private async Task ConfirmContentDialogInteractionAction(IInteractionContext<ContentDialogParamsModel<string>, FAContentDialogResult?> interaction)
        {
            // Declared outside the try block so the output can be set after the slot has been
            // released.
            FAContentDialogResult result;
            await _messageTurn.WaitAsync();
            try
            {
                // Chooses a Material Design icon key by severity. NoIcon and any other value map
                // to an empty key, and the icon is also hidden further down.
                var icon = interaction.Input.DialogType switch
                {
                    DialogType.Error => "mdi-alert-circle",
                    DialogType.Warning => "mdi-alert",
                    DialogType.Information => "mdi-information",
                    DialogType.Success => "mdi-check-circle",
                    _ => "",
                };
                // The brushes are looked up under the current theme variant, so light and dark
                // themes get their own colours. Any brush the theme lacks falls back to black. For
                // example, a Warning dialog shows "mdi-alert" painted with the caution brush.
                var green = this.TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var green1) ? (SolidColorBrush)green1! : new SolidColorBrush(Colors.Black);
                var red = this.TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var red1) ? (SolidColorBrush)red1! : new SolidColorBrush(Colors.Black);
                var orange = this.TryFindResource("SystemFillColorCautionBrush", ActualThemeVariant, out var orange1) ? (SolidColorBrush)orange1! : new SolidColorBrush(Colors.Black);
                var blue = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var blue1) ? (SolidColorBrush)blue1! : new SolidColorBrush(Colors.Black);
                var color = interaction.Input.DialogType switch
                {
                    DialogType.Error => red,
                    DialogType.Warning => orange,
                    DialogType.Information => blue,
                    DialogType.Success => green,
                    _ => new SolidColorBrush(Colors.Transparent)
                };

                // ShowIcon is false only for NoIcon. Every other type, including one without a
                // colour case, keeps the icon slot visible.
                var title = new ContentDialogTitleViewModel { Title = interaction.Input.Title, Icon = icon, IconColor = color, ShowIcon = interaction.Input.DialogType is not DialogType.NoIcon };
                var titleView = new ContentDialogTitleView { DataContext = title };

                // Every button label, enabled flag, default button and size hint comes from the
                // request, so the caller decides how the dialog looks and behaves.
                var dialog = new FAContentDialog { PrimaryButtonText = interaction.Input.PrimaryButtonText, SecondaryButtonText = interaction.Input.SecondaryButtonText, CloseButtonText = interaction.Input.CloseButtonText, Title = titleView, Content = interaction.Input.Content, IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled, IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled, DefaultButton = interaction.Input.DefaultButton, FullSizeDesired = interaction.Input.FullSizeDesired };

                // Suspends until the user closes the dialog. The slot stays taken for that whole
                // time.
                result = await dialog.ShowAsync();
            }
            finally
            {
                // Runs even when ShowAsync throws, so a failed dialog does not block every later
                // message.
                _messageTurn.Release();
            }

            // Set after the release, so a queued message can start opening while the caller reacts
            // to this result.
            interaction.SetOutput(result);
        }
        /// <summary>
        /// Does not take the message slot, so the about box never waits behind a message dialog.
        /// The only button is Close, and it is also the default.
        /// </summary>
        private async Task ShowAboutContentDialogAction(IInteractionContext<ContentDialogParamsModel<AboutDialogViewModel>, FAContentDialogResult?> interaction)
        {
            var dialog = new FAContentDialog
            {
                CloseButtonText = interaction.Input.CloseButtonText,
                Title = DialogTitle.Create(interaction.Input.Title),
                Content = new AboutDialogView { DataContext = interaction.Input.Content },
                DefaultButton = FAContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            interaction.SetOutput(result);
        }

        /// <summary>
        /// Shows import progress while an operation already started by the caller runs. The dialog
        /// closes on its own when that task ends, and pressing the one button cancels the
        /// operation.
        /// </summary>
        private async Task ShowProgressDialogForImportAction(IInteractionContext<CheckoutProgressDialogParamsModel, FAContentDialogResult?> interaction)
        {
            var green = this.TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var green1) ? (SolidColorBrush)green1! : new SolidColorBrush(Colors.Black);
            var red = this.TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var red1) ? (SolidColorBrush)red1! : new SolidColorBrush(Colors.Black);
            var gray = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var gray1) ? (SolidColorBrush)gray1! : new SolidColorBrush(Colors.Black);


            var modelOptions = interaction.Input;

            // The header has a title and no icon. The icon colour is set only to fill the
            // property.
            var titleVm = new ContentDialogTitleViewModel { Title = interaction.Input.Title, Icon = "", IconColor = gray, ShowIcon = false };
            var titleView = new ContentDialogTitleView { DataContext = titleVm };

            var dialogContentView = new CheckoutProgressDialogView { DataContext = modelOptions.DialogViewModel };

            // Cancel is the primary button and there is no close button, so Cancel is the only way
            // the user can dismiss the dialog.
            var dialog = new FAContentDialog
            {
                Title = titleView,
                Content = dialogContentView,
                PrimaryButtonText = modelOptions.TranslationSource["Cancel"],
                CloseButtonText = null,
                DefaultButton = FAContentDialogButton.Primary
            };

            // The continuation runs whether the task completes, faults or is cancelled. It may run
            // on a pool thread, so Hide is posted to the UI thread. If the task has already
            // finished, the Hide can run before the dialog is shown.
            modelOptions.OperationTask.ContinueWith(_ =>
            {
                Dispatcher.UIThread.Post(() => dialog.Hide());
            });

            var result = await dialog.ShowAsync();
            // Primary here means the user pressed Cancel while the import was still running. That
            // cancels the shared token source, and the caller still receives Primary as the
            // result.
            if(result is FAContentDialogResult.Primary)
            {
                modelOptions.CancellationTokenSource.Cancel();
            }

            interaction.SetOutput(result);
        }

        /// <summary>
        /// Shows a loading view while the content view model's action runs. It then either closes
        /// the dialog or keeps it open with a success or error header, depending on the outcome and
        /// the AutoCloseOnSuccess flag.
        /// </summary>
        private async Task ShowLoadingDialogAction(IInteractionContext<LoadingDialogParamsModel, FAContentDialogResult?> interaction)
        {
            var green = this.TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var green1) ? (SolidColorBrush)green1! : new SolidColorBrush(Colors.Black);
            var red = this.TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var red1) ? (SolidColorBrush)red1! : new SolidColorBrush(Colors.Black);
            var gray = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var gray1) ? (SolidColorBrush)gray1! : new SolidColorBrush(Colors.Black);

            var titleVm = new ContentDialogTitleViewModel { Title = interaction.Input.LoadingTitle, Icon = "", IconColor = gray, ShowIcon = false };
            var titleView = new ContentDialogTitleView { DataContext = titleVm };

            var dialogViewVm = interaction.Input.Content;
            var dialogContentView = new LoadingDialogContentView { DataContext = dialogViewVm };

            // Only the close button is offered. The primary and secondary buttons are unlabelled
            // and disabled, so the result can only come from Close or from Hide.
            var dialog = new FAContentDialog
            {
                Title = titleView,
                Content = dialogContentView,
                PrimaryButtonText = null,
                SecondaryButtonText = null,
                CloseButtonText = interaction.Input.CloseButtonText,
                IsPrimaryButtonEnabled = false,
                IsSecondaryButtonEnabled = false,
                DefaultButton = FAContentDialogButton.Close,
                FullSizeDesired = false
            };


            // Not awaited, so the dialog is already on screen while RunAction runs. The task is
            // awaited later to get the final result.
            var operationTask = dialog.ShowAsync();

            // Any outcome other than Success falls through to the error branch below.
            var result = await dialogViewVm.RunAction();


            // For example, a Success result with AutoCloseOnSuccess true hides the dialog at once.
            // Success with the flag false leaves the dialog open with a green check header.
            if(result == LoadingResult.Success && interaction.Input.AutoCloseOnSuccess)
            {
                dialog.Hide();

                // Awaited after Hide so the output reports how the dialog actually closed.
                var resultDialog = await operationTask;

                interaction.SetOutput(resultDialog);

                return;
            }
            else if(result == LoadingResult.Success)
            {
                
                // The header changes on the same title view model the open dialog's title view
                // uses, so the dialog is not rebuilt. The user then closes it with the close
                // button.
                titleVm.Title = interaction.Input.SuccessTitle;
                titleVm.Icon = "mdi-check-circle";
                titleVm.IconColor = green;
                titleVm.ShowIcon = true;

            }
            else
            {
                titleVm.Title = interaction.Input.ErrorTitle;
                titleVm.Icon = "mdi-alert-circle";
                titleVm.IconColor = red;
                titleVm.ShowIcon = true;
            }

            // Waits for the user to close the result dialog. Its outcome becomes the interaction
            // output.
            var dialogResult = await operationTask;
            interaction.SetOutput(dialogResult);
        }

        /// <summary>
        /// Shows the settings content full size. The apply button follows whether there are changes
        /// to apply, and any other way of closing asks before unsaved changes are thrown away.
        /// </summary>
        private async Task<FAContentDialogResult?> ShowSettingContentDialogAction(TranslateSource translationSource, string primaryButtonText, string secondaryButtonText, string closeButtonText, FAContentDialogButton defaultButton, SettingsContentViewModel content)
        {
            var gray = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var color) ? (SolidColorBrush)color! : new SolidColorBrush(Colors.Black);

            // Set once the user has agreed to discard changes, so that the Closing event raised by
            // the Hide call that follows does not ask again.
            bool skipOnCloseConfirmation = false;

            var title = new ContentDialogTitleViewModel { Title = translationSource["Label_Settings"], Icon = "", IconColor = gray, ShowIcon = false };
            var titleView = new ContentDialogTitleView { DataContext = title };
            
            var dialog = new FAContentDialog { PrimaryButtonText = primaryButtonText, SecondaryButtonText = secondaryButtonText, CloseButtonText = closeButtonText, Title = titleView, Content = content, DefaultButton = defaultButton, FullSizeDesired = true };
            
            // Enables the primary button whenever ApplyChanges can execute. The subscription is
            // disposed after the dialog closes.
            var disposable = content.ApplyChanges.CanExecute.Subscribe(open => dialog.IsPrimaryButtonEnabled = open);
            
            dialog.Closing += async (s, e) =>
            {
                // Primary and Secondary close without a prompt. Any other result, such as the
                // close button, is checked for pending changes first.
                if(!skipOnCloseConfirmation && e.Result is not FAContentDialogResult.Primary && e.Result is not FAContentDialogResult.Secondary)
                {
                    // When ApplyChanges cannot execute, there is nothing to lose, and the dialog
                    // closes without asking.
                    if(!content.ApplyChanges.CanExecute.FirstAsync().GetAwaiter().GetResult())
                    {
                        return;
                    }

                    // Must be set before the first await. An async handler returns to the event's
                    // caller at that point, and the dialog reads Cancel then.
                    e.Cancel = true;

                    
                    // The prompt takes the shared message slot, so it waits if a message dialog is
                    // already open. The content is null, and the title comes from the Warning
                    // type.
                    var result = await ShowConfirmDialogForSettingsAction(null, DialogType.Warning, translationSource["ConfirmDiscardChangesContent"], translationSource["No"], translationSource["Yes"], translationSource["Cancel"], FAContentDialogButton.Primary, false);

                    // Any answer other than Secondary (Yes) leaves the settings dialog open, because
                    // its close was already cancelled.
                    if(result is not FAContentDialogResult.Secondary)
                    {
                        return;
                    }


                    skipOnCloseConfirmation = true;
                    // Subscribe is what starts the command, so the changes are reverted before the
                    // dialog hides.
                    content.CancelChanges.Execute().Subscribe();

                    dialog.Hide();
                }
            };
            var result = await dialog.ShowAsync();
            
            disposable.Dispose();

            return result;
        }

        /// <summary>
        /// Shows a confirmation dialog with a fixed title per type while holding the shared message
        /// slot. Only the settings close path calls it.
        /// </summary>
        private async Task<FAContentDialogResult?> ShowConfirmDialogForSettingsAction(object content, DialogType dialogType, string discartContentText, string primaryButtonText, string secondaryButtonText, string closeButtonText, FAContentDialogButton defaultButton, bool fullSizeDesired)
        {
            await _messageTurn.WaitAsync();
            try
            {
                var icon = dialogType switch
                {
                    DialogType.Error => "mdi-alert-circle",
                    DialogType.Warning => "mdi-alert",
                    DialogType.Information => "mdi-information",
                    DialogType.Success => "mdi-check-circle",
                    _ => "",
                };
                var green = this.TryFindResource("SystemFillColorSuccessBrush", ActualThemeVariant, out var green1) ? (SolidColorBrush)green1! : new SolidColorBrush(Colors.Black);
                var red = this.TryFindResource("SystemFillColorCriticalBrush", ActualThemeVariant, out var red1) ? (SolidColorBrush)red1! : new SolidColorBrush(Colors.Black);
                var orange = this.TryFindResource("SystemFillColorCautionBrush", ActualThemeVariant, out var orange1) ? (SolidColorBrush)orange1! : new SolidColorBrush(Colors.Black);
                var blue = this.TryFindResource("SystemFillColorNeutralBrush", ActualThemeVariant, out var blue1) ? (SolidColorBrush)blue1! : new SolidColorBrush(Colors.Black);
                var color = dialogType switch
                {
                    DialogType.Error => red,
                    DialogType.Warning => orange,
                    DialogType.Information => blue,
                    DialogType.Success => green,
                    _ => new SolidColorBrush(Colors.Transparent)
                };

                // The titles are fixed literals chosen by dialog type, rather than translation
                // lookups. NoIcon gives an empty title.
                var title = new ContentDialogTitleViewModel { Title = dialogType is DialogType.NoIcon ? "" : dialogType is DialogType.Information ? "Informace" : dialogType is DialogType.Error ? "Chyba" : dialogType is DialogType.Warning ? "Varování" : "Úspěch", Icon = icon, IconColor = color, ShowIcon = dialogType is not DialogType.NoIcon };
                var titleView = new ContentDialogTitleView { DataContext = title };

                // For Error and Warning the close button is removed.
                var dialog = new FAContentDialog { PrimaryButtonText = primaryButtonText, SecondaryButtonText = secondaryButtonText, CloseButtonText = dialogType is DialogType.Error or DialogType.Warning ? null : closeButtonText, Title = titleView, Content = content, IsPrimaryButtonEnabled = true, DefaultButton = defaultButton, FullSizeDesired = fullSizeDesired };

                // The window is passed to ShowAsync, so the prompt opens in this window.
                var result = await dialog.ShowAsync(this);

                return result;
            }
            finally
            {
                // Released in finally, so a failed prompt does not hold the slot for later
                // messages.
                _messageTurn.Release();
            }
        }

    }
}
