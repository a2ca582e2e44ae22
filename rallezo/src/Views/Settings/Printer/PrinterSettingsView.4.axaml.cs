/*
 * Shows modal content dialogs for the view model. Each handler takes a dialog request and builds
 * the matching dialog view, bound to the request's content view model. It copies the request's
 * button texts and flags onto an FAContentDialog and answers the interaction once the dialog
 * closes. While the dialog is open, the confirm button follows the content's CanSave stream. Only
 * a Primary result returns the content's value; any other result returns null.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.Converters;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Settings.Printer;
using rallezo.Views.Dialogs;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
	private async Task ShowCreatePrintDialog(IInteractionContext<DialogRequest<CreatePrintViewModel>, PrintType?> interaction)
	{
		var content = interaction.Input.Content;

		var dialogContent = new AddPrintConfigurationDialogView
		{
			DataContext = content
		};

		var dialog = new FAContentDialog
		{
			PrimaryButtonText = interaction.Input.PrimaryButtonText,
			SecondaryButtonText = interaction.Input.SecondaryButtonText,
			CloseButtonText = interaction.Input.CloseButtonText,
			Title = DialogTitle.Create(interaction.Input.Title),
			Content = dialogContent,
			IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
			IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
			DefaultButton = interaction.Input.DefaultButton,
			FullSizeDesired = interaction.Input.FullSizeDesired,
		};

		// The request's initial IsPrimaryButtonEnabled holds only until CanSave emits; each later
		// emission overwrites it, so the confirm button tracks validity while the dialog is open.
		content.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);

		var result = await dialog.ShowAsync();
		// Secondary, Close and dismissal all give null, so the caller cannot tell them apart from
		// a cancel.
		interaction.SetOutput(result == FAContentDialogResult.Primary ? content.PrintType : null);
	}
	private async Task ShowCreatePaperDialog(IInteractionContext<DialogRequest<AddOrEditPaperViewModel>, PaperUseModel?> interaction)
	{
		var content = interaction.Input.Content;
		var dialogContent = new AddOrEditPaperDialogView
		{
			DataContext = content
		};

		var dialog = new FAContentDialog
		{
			PrimaryButtonText = interaction.Input.PrimaryButtonText,
			SecondaryButtonText = interaction.Input.SecondaryButtonText,
			CloseButtonText = interaction.Input.CloseButtonText,
			Title = DialogTitle.Create(interaction.Input.Title),
			Content = dialogContent,
			IsPrimaryButtonEnabled = interaction.Input.IsPrimaryButtonEnabled,
			IsSecondaryButtonEnabled = interaction.Input.IsSecondaryButtonEnabled,
			DefaultButton = interaction.Input.DefaultButton,
			FullSizeDesired = interaction.Input.FullSizeDesired
		};
		content.CanSave.Subscribe(canSave => dialog.IsPrimaryButtonEnabled = canSave);
		var result = await dialog.ShowAsync();
		// As with the print dialog, only Primary returns the edited paper.
		interaction.SetOutput(result == FAContentDialogResult.Primary ? content.Paper : null);
	}

}
