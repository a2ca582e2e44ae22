/*
 * Code-behind for one print configuration row: it only loads its XAML and, while active, forces
 * left-to-right flow on each culture change. Its commands bind through the parent
 * PrinterSettingsView's view model.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Interactivity;
using Avalonia;

namespace rallezo.Views.Settings.Printer;

/// <summary>
/// Interaction logic for PrintTypeView.axaml
/// </summary>
public partial class PrintTypeView : ReactiveUserControl<PrintTypeViewModel>
{
	public PrintTypeView()
	{
		this.InitializeComponent();

		this.WhenActivated((Action<IDisposable> disposables) =>
		{
			disposables(App.GetService<TranslationSource>().WhenAnyValue(s => s.CurrentCulture).Subscribe(x => this.FlowDirection = FlowDirection.LeftToRight));
		});
	}
}
