/*
 * Code-behind whose constructor only loads the panel's XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace rallezo.Views.FileNaming;

public partial class SectionPlayersView : UserControl
{
    public SectionPlayersView()
    {
        // Builds the controls and styles declared in the matching XAML.
        AvaloniaXamlLoader.Load(this);
    }
}
