/*
 * Avalonia control for printer settings, typed to PrinterSettingsViewModel via
 * ReactiveUserControl; construction only loads its markup.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.Converters;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView: ReactiveUserControl<ViewModels.Settings.Printer.PrinterSettingsViewModel>
{
	public PrinterSettingsView()
	{
		// Builds the control tree from the paired markup, so named controls exist only afterwards.
		InitializeComponent();
	}
}
