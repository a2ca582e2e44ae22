namespace rallezo.Views.Navigation;

public partial class SingleTabNavigationView : Avalonia.Controls.UserControl
{
    public SingleTabNavigationView()
    {
        // Builds this control's visual content from its paired AXAML markup.
        this.InitializeComponent();
    }
}
