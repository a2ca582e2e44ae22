/*
 * Reactive control, typed to UserProfileViewModel, whose layout and bindings all come from its
 * paired markup.
 */
namespace rallezo.Views.Account;

using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using rallezo.ViewModels.Account;
using ReactiveUI.Avalonia;

public partial class UserProfileView : ReactiveUserControl<UserProfileViewModel>
{
    public UserProfileView()
    {
        // Loads the paired markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
