/*
 * Loads the card's layout and adds no behavior of its own; all fields and the open button work
 * through bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using rallezo.Lang;
using Sentry;

namespace rallezo.Views.FileNaming;

public partial class SearchResultCardView : UserControl
{
    public SearchResultCardView()
    {
        // Builds the controls declared in the layout; without this call the card shows nothing.
        InitializeComponent();
    }
}
