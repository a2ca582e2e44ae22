/*
 * Answers the shared add-separator interaction by showing a content dialog for this settings page.
 * While the view is active it registers a handler, which wraps the dialog view model in a dialog,
 * ties the primary button to the view model's save state and returns the entered separator or
 * null.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.ViewModels;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Integrations;
using rallezo.Views.Dialogs;
using rallezo.Views.Settings.Instrumentation;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Integrations;

public partial class ApisSettingsView : ReactiveUserControl<ApisSettingsViewModel>
{
    public ApisSettingsView()
    {
        InitializeComponent();
        this.WhenActivated(d =>
        {
            // Passing the registration to d removes the handler when the view deactivates, so only
            // an active view answers the interaction.
            d(rallezo.Interactions.Interactions.ShowAddSeparatorDialog.RegisterHandler(DoShowContentDialogAsync));
        });
    }

    private async Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<AddSeparatorDialogViewModel>, string?> interaction)
    {
        var viewModel = interaction.Input.Content;
        var view = new AddSeparatorDialogView { DataContext = viewModel };
        var dialog = new FAContentDialog()
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = DialogTitle.Create(interaction.Input.Title),
            Content = view,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        };
        // Each CanSave value replaces the enabled state copied from the input, so the primary
        // button follows the view model while the dialog is open.
        viewModel.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);
        // Only the primary button yields the separator; the secondary button, the close button or
        // dismissing the dialog gives null.
        var result = await dialog.ShowAsync() == FAContentDialogResult.Primary ? viewModel.Separator : null;
        interaction.SetOutput(result);
    }
}
