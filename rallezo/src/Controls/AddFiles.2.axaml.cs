/*
 * Code-behind for the AddFiles user control; its constructor only loads the control's markup.
 */
using Avalonia;
using Avalonia.Controls;
using rallezo.Lang;

namespace rallezo.Controls
{
    public partial class AddFiles : UserControl
    {
        public AddFiles()
        {
            InitializeComponent();
        }
    }

}
