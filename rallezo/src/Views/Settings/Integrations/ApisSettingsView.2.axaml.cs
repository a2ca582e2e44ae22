/*
 * Shows a modal dialog for adding a separator whenever the add-separator interaction is raised,
 * and hands back the entered separator or null. While the view is active it registers a handler
 * that builds a ContentDialog from the interaction's parameters and hosts the separator editor
 * bound to the supplied view model. The primary button follows that view model's CanSave.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI.Avalonia;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Integrations;
using rallezo.Views.Settings.Instrumentation;
using ReactiveUI;

namespace rallezo.Views.Settings.Integrations;

public partial class ApisSettingsView : ReactiveUserControl<ApisSettingsViewModel>
{
    public ApisSettingsView()
    {
        InitializeComponent();
        
        this.WhenActivated(d =>
        {
            // Passing the registration to d removes it on deactivation, so the handler exists only
            // while the view is active.
            d(Interactions.Interactions.ShowAddSeparatorDialog.RegisterHandler(DoShowContentDialogAsync));
        });
    }

    private async Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<AddSeparatorDialogViewModel>, string> interaction)
    {
        var viewModel = interaction.Input.Content;
        var content = new AddSeparatorDialogView { DataContext = viewModel };

        var dialog = new ContentDialog()
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = interaction.Input.Title,
            Content = content,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        };
        
        // Once CanSave emits, its value replaces the initial IsPrimaryButtonEnabled from the
        // input.
        viewModel.CanSave.Subscribe(canSave =>
        {
            dialog.IsPrimaryButtonEnabled = canSave;
        });
        
        var result = await dialog.ShowAsync();
        
        // Only the primary button yields the separator; the secondary button, the close button or
        // dismissing the dialog all produce null.
        var output = result == ContentDialogResult.Primary
            ? viewModel.Separator
            : null;

        interaction.SetOutput(output);
    }
}
