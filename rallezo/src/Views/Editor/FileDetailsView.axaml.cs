/*
 * Code-behind that only loads the panel's markup layout and bindings.
 */
using Avalonia.Controls;

namespace rallezo.Views.Editor
{
    public partial class FileDetailsView : UserControl
    {
        public FileDetailsView()
        {
            // Builds the controls from the markup; nothing is shown without it.
            this.InitializeComponent();
        }
    }
}
