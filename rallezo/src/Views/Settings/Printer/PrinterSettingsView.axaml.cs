/*
 * Code-behind for the printer settings page. It loads its XAML and keeps the flow left-to-right
 * whenever the culture changes. While the view is active, it opens a content dialog each time the
 * add-printer-type or print-settings command emits. Each dialog takes its data context from the
 * page's view model at the moment the command fires.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing.Models;
using rallezo.ViewModels.Settings.Printer;
using rallezo.Views.Settings.Printer.Abstractions;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using FluentAvalonia.UI.Controls;

namespace rallezo.Views.Settings.Printer;

/// <summary>
/// Interaction logic for PrinterSettingsView.axaml
/// </summary>
public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
	public PrinterSettingsView()
	{
		this.InitializeComponent();

		this.WhenActivated(disposables =>
		{
			// WhenAnyValue emits the current culture at once and again on each change, so this
			// overrides the XAML's RightToLeft before first display.
			TranslationSourceService.Instance.WhenAnyValue(s => s.CurrentCultureInfo).Subscribe(x => this.FlowDirection = FlowDirection.LeftToRight)
				.DisposeWith(disposables);

			// DisposeWith drops these handlers on deactivation; without it every re-activation
			// would add another handler and open duplicate dialogs.
			this.ViewModel.AddPrinterTypeCommand.Subscribe(painter =>
			{
				var printerSelectionContentDialog = new PrinterSelectionContentDialog() { DataContext = ViewModel.PrinterSelectionContentDialogViewModel };
				App.DialogService.ShowAsync(printerSelectionContentDialog);
			})
				.DisposeWith(disposables);

			this.ViewModel.OpenPrintSettingsCommand.Subscribe(periodical =>
			{
				var printSettingsContentDialog = new PrintSettingsContentDialog()
				{
					DataContext = ViewModel.PrintSettingsViewModel
				};

				App.DialogService.ShowAsync(printSettingsContentDialog);
			})
				.DisposeWith(disposables);
		});
	}
}
