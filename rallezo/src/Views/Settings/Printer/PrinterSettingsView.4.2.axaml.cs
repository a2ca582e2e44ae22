/*
 * Printer settings code-behind: a reactive user control typed to PrinterSettingsViewModel that
 * loads its markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using rallezo.ViewModels.Settings.Printer;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
    /// <summary>
    /// Shared by all instances; each build of the template creates a new horizontal WrapPanel with
    /// items spaced 4 apart.
    /// </summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel
    {
        ItemSpacing = 4,
        Orientation = Orientation.Horizontal
    });

    public PrinterSettingsView()
    {
        InitializeComponent();
    }
}
