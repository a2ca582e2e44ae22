/*
 * Builds the export screen from its markup and exposes its view model through ReactiveUI's typed
 * ViewModel property.
 */
using Avalonia.Controls;
using rallezo.ViewModels.Export;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Export;

public partial class ExportView : ReactiveUserControl<ExportViewModel>
{
    public ExportView()
    {
        InitializeComponent();
    }
}
