/*
 * Shows the paper and print-configuration dialogs that the view model requests through two shared
 * interactions, and hands the confirmed choice back to it. Handlers are registered only while the
 * view is active, and the registrations are released when it deactivates. Each handler puts the
 * supplied dialog view model into its view, builds a content dialog from the button and title
 * settings it was given, and keeps the primary button in step with the view model's CanSave
 * stream. After the dialog closes, the view model's value becomes the interaction's output only if
 * the primary button was chosen.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Services.Printing.Models;
using rallezo.ViewModels.Settings.Printer;
using rallezo.Views.Dialogs;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
    public PrinterSettingsView() {
        InitializeComponent();

        // Passing each registration's disposable to d ties it to activation, so a deactivated view
        // stops answering these interactions.
        this.WhenActivated(d => {
            d(Interactions.Interactions.ShowAddOrEditPaperDialog.RegisterHandler(DoShowContentDialogAsync));
            d(Interactions.Interactions.ShowAddPrintConfigurationDialog.RegisterHandler(DoShowAddPrintConfigurationDialogAsync));
        });
    }
    
    private async Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<AddOrEditPaperDialogViewModel>, PaperUseModel?> interaction) {
        var viewModel = interaction.Input.Content;

        var view = new AddOrEditPaperDialogView
        {
            DataContext = viewModel
        };

        var dialog = new FAContentDialog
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

        // Each value CanSave emits overwrites the enabled state taken from the params, so the save
        // button follows validity while the dialog is open.
        viewModel.CanSave.Subscribe(canSave =>
        {
            dialog.IsPrimaryButtonEnabled = canSave;
        });

        var result = await dialog.ShowAsync();
        // Any result other than Primary, such as the secondary or close button, yields null, so
        // the edit is not returned.
        var output = result == FAContentDialogResult.Primary
            ? viewModel.Paper
            : null;

        interaction.SetOutput(output);
    }
    
    private async Task DoShowAddPrintConfigurationDialogAsync(IInteractionContext<ContentDialogParamsModel<AddPrintConfigurationDialogViewModel>, PrintType?> interaction) {
        var viewModel = interaction.Input.Content;

        var view = new AddPrintConfigurationDialogView
        {
            DataContext = viewModel
        };

        var dialog = new FAContentDialog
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

        // Same gating as the paper dialog: each CanSave value sets whether the primary button can
        // be pressed.
        viewModel.CanSave.Subscribe(canSave =>
        {
            dialog.IsPrimaryButtonEnabled = canSave;
        });

        var result = await dialog.ShowAsync();
        // The declared nullable type gives the conditional a target type, so its null branch is
        // accepted.
        PrintType? output = result == FAContentDialogResult.Primary
            ? viewModel.PrintType
            : null;

        interaction.SetOutput(output);
    }
}
