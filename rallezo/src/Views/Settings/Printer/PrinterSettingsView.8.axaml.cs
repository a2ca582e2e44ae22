/*
 * Answers two dialog requests for the printer settings page: paper add/edit and adding a print
 * configuration. While the view is active, it registers a handler for each interaction. Each
 * handler takes the view model from the interaction input and sets it as the DataContext of a
 * dialog view. It then hosts that view in a ContentDialog configured from the same input and
 * returns a value only when the dialog closes through its primary button.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using ReactiveUI;
using FluentAvalonia.UI.Controls;
using DynamicData;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.MaterialDesign;
using rallezo.Interactions;
using rallezo.ViewModels.Settings.Printer;

namespace rallezo.Views.Settings.Printer
{
    public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
    {
        public PrinterSettingsView()
        {
            InitializeComponent();
            // Each registration is passed to d, so the handler is disposed when the view
            // deactivates and a view that is no longer active stops answering these interactions.
            this.WhenActivated(d =>
            {
                d(Interactions.Interactions.ShowAddOrEditPaperDialog.RegisterHandler(DoShowContentDialogAsync));
                d(Interactions.Interactions.ShowAddPrintConfigurationDialog.RegisterHandler(DoShowAddPrintConfigurationDialogAsync));
            });
        }

        /// <summary>
        /// The output is the view model's Paper when the dialog closes with the primary button.
        /// Secondary, close or any other result sets the output to null.
        /// </summary>
        private async Task DoShowContentDialogAsync(IInteractionContext<ContentDialogParamsModel<AddOrEditPaperDialogViewModel>, Services.Printing.Models.PaperUseModel?> interaction)
        {
            var viewModel = interaction.Input.Content;
            var view = new AddOrEditPaperDialogView
            {
                DataContext = viewModel
            };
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

            // Binding IsPrimaryButtonEnabled to a property of the viewModel
            viewModel.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);
            
            // The handler awaits the dialog, so the interaction caller waits until the user closes
            // it. By then, CanSave may have overridden the IsPrimaryButtonEnabled value taken from
            // the input.
            var result = await dialog.ShowAsync();
            interaction.SetOutput(result == ContentDialogResult.Primary ? viewModel.Paper : null);
        }

        /// <summary>
        /// Works the same way as the paper handler, but hosts an AddPrintConfigurationDialogView
        /// and returns a PrintType.
        /// </summary>
        private async Task DoShowAddPrintConfigurationDialogAsync(IInteractionContext<ContentDialogParamsModel<AddPrintConfigurationDialogViewModel>, Domain.Entities.PrintType?> interaction)
        {
            var viewModel = interaction.Input.Content;
            var view = new AddPrintConfigurationDialogView
            {
                DataContext = viewModel
            };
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

            // Binding IsPrimaryButtonEnabled to a property of the viewModel
            viewModel.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);

            var result = await dialog.ShowAsync();
            // Only a primary result yields the view model's PrintType; any other result, including
            // dismissal, gives the caller null.
            interaction.SetOutput(result == ContentDialogResult.Primary ? viewModel.PrintType : null);
        }
    }
}
