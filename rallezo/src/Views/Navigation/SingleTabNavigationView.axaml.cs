/*
 * Code-behind whose only job is loading the view's markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace rallezo.Views.Navigation;

public partial class SingleTabNavigationView : UserControl
{
    public SingleTabNavigationView()
    {
        // Builds the controls declared in markup.
        InitializeComponent();
    }
}
