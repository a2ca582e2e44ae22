/*
 * Hosts the instrumentation settings view and, while it is active, answers the shared
 * add-separator interaction with a content dialog built from the request's parameters. The dialog
 * body is an AddSeparatorDialogView bound to the supplied view model. The interaction's output is
 * that view model's Separator if the primary button closes the dialog, and null otherwise.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Views.Dialogs;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    public InstrumentationSettingsView()
    {
        InitializeComponent();

        // Handing the registration to d removes the handler when the view deactivates, so only an
        // active view answers the interaction.
        this.WhenActivated(d =>
        {
            d(Interactions.Interactions.ShowAddSeparatorDialog.RegisterHandler(DoShowContentDialogAsync));
        });
    }

    private async Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<AddSeparatorDialogViewModel>, string?> interaction)
    {
        // The ! only silences the compiler; a null Content would fail when the view model is used.
        var viewModel = interaction.Input.Content!;

        var content = new AddSeparatorDialogView
        {
            DataContext = viewModel
        };

        var dialog = new FAContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = DialogTitle.Create(interaction.Input.Title),
            Content = content,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        };

        // Once CanSave emits, its value overrides the initial IsPrimaryButtonEnabled taken from
        // the parameters.
        viewModel.CanSave.Subscribe(canSave =>
        {
            dialog.IsPrimaryButtonEnabled = canSave;
        });

        var result = await dialog.ShowAsync();

        interaction.SetOutput(result == FAContentDialogResult.Primary
            ? viewModel.Separator
            : null);
    }
}
