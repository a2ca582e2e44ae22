/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace rallezo.Views.Account;

public partial class UserDevicesView : UserControl
{
    public UserDevicesView()
    {
        // Without this call, the markup's child controls are never created.
        InitializeComponent();
    }
}
