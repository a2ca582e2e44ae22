/*
 * Typed view for the part-numbers object; its layout and bindings all come from the compiled
 * markup.
 */
using System.Diagnostics.CodeAnalysis;

using ReactiveUI.Avalonia;

using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class PartNumbersPropertiesView : ReactiveUserControl<PartNumbersCanvasObject>
{
    public PartNumbersPropertiesView()
    {
        // Builds the named controls from markup; they do not exist until this call returns.
        InitializeComponent();
    }
}
