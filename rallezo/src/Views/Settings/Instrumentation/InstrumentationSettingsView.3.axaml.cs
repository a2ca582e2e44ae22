/*
 * Answers an interaction that carries a dialog view model: the inner view model becomes the data
 * context of the dialog content, the button and title settings come from the input, and the
 * entered separator, or null, is set as the output.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.Views.Dialogs;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System.Reactive.Linq;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    public InstrumentationSettingsView() => AvaloniaXamlLoader.Load(this);

    private async Task ShowAddSeparatorDialog(InteractionContext<DialogViewModel<AddSeparatorViewModel>, string?> interaction)
    {
        var viewModel = interaction.Input.Content;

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

        // Each CanSave value overrides the IsPrimaryButtonEnabled taken from the input, so the
        // save button tracks CanSave while the dialog is open.
        viewModel.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);

        var result = await dialog.ShowAsync();

        // Only the Primary result returns the separator; Secondary, Close or any other result sets
        // null as the output.
        var returnResult = result == FAContentDialogResult.Primary ? viewModel.Separator : null;
        interaction.SetOutput(returnResult);
    }
}
