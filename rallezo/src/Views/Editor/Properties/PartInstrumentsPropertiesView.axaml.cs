/*
 * Typed ReactiveUI view for a part-instruments canvas object; its markup holds all the layout.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class PartInstrumentsPropertiesView : ReactiveUserControl<PartInstrumentsCanvasObject>
{
    public PartInstrumentsPropertiesView()
    {
        // Builds the tab controls declared in the markup.
        InitializeComponent();
    }
}
