/*
 * Avalonia control showing a UserProfileViewModel through ReactiveUI's typed view base.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Account;

namespace rallezo.Views.Account;

public partial class UserProfileView : ReactiveUserControl<UserProfileViewModel>
{
    public UserProfileView()
    {
        // Builds the control tree from the paired XAML markup.
        this.InitializeComponent();
    }
}
