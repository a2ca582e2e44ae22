/*
 * Code-behind whose constructor only loads the control's XAML markup.
 */
using Avalonia.Controls;

namespace rallezo.Views.Account;

public partial class UserDevicesView :
  UserControl {

  public UserDevicesView() {
    // Without this call the control has no children and renders empty.
    InitializeComponent();
  }

}
