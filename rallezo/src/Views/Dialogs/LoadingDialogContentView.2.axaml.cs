/*
 * Avalonia user control with no logic of its own; the constructor only loads its markup.
 */
using Avalonia.Controls;
using Projektanker.Icons.Avalonia;

namespace rallezo.Views.Dialogs;

public partial class LoadingDialogContentView : UserControl
{
    public LoadingDialogContentView()
    {
        InitializeComponent();
    }
}
