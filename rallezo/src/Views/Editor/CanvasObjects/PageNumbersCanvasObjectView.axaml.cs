/*
 * Code-behind that only builds the view; display, selection and movement all come from the bound
 * markup.
 */
using System.Diagnostics.CodeAnalysis;
using rallezo.Behaviors;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects
{
    public partial class PageNumbersCanvasObjectView :
        ReactiveUserControl<PageNumbersCanvasObject>
    {
        public PageNumbersCanvasObjectView()
        {
            // Loads the markup, and with it attaches the move behavior and the bindings to the
            // model.
            InitializeComponent();
        }
    }
}
