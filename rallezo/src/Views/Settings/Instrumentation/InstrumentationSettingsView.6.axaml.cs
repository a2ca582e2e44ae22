/*
 * Answers the ShowAddSeparatorDialog interaction while this settings view is active. It builds a
 * ContentDialog from the interaction's parameters, hosts an AddSeparatorDialogView bound to the
 * supplied view model, and returns the chosen separator or null.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    public InstrumentationSettingsView()
    {
        InitializeComponent();

        this.WhenActivated(d =>
        {
            // The handler registration is handed to d, so it is removed when the view deactivates;
            // interactions raised after that are not answered here.
            d(rallezo.Interactions.Interactions.ShowAddSeparatorDialog.RegisterHandler(DoShowContentDialogAsync));
        });
    }

    private async Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<AddSeparatorDialogViewModel>, string?> interaction)
    {
        var viewModel = interaction.Input.Content;
        var view = new AddSeparatorDialogView { DataContext = viewModel };

        var dialog = new ContentDialog
        {
            PrimaryButtonText = interaction.Input.PrimaryButtonText,
            SecondaryButtonText = interaction.Input.SecondaryButtonText,
            CloseButtonText = interaction.Input.CloseButtonText,
            Title = interaction.Input.Title,
            Content = view,
            IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
            IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
            DefaultButton = interaction.Input.DefaultButton,
            FullSizeDesired = interaction.Input.FullSizeDesired
        };

        // Each value CanSave emits replaces the IsPrimaryButtonEnabled value taken from the
        // parameters.
        viewModel.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);
      
        // Only the primary button yields the view model's Separator; any other result gives null.
        var result = await dialog.ShowAsync() == ContentDialogResult.Primary ? viewModel.Separator : null;

        interaction.SetOutput(result);
    }
}
