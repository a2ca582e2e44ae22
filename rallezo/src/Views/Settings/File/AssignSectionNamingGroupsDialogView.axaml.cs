/*
 * Code-behind for the dialog that assigns naming groups to profiles; the constructor loads its
 * markup layout.
 */
using Avalonia.Controls;

namespace rallezo.Views.Settings.File;

public partial class AssignSectionNamingGroupsDialogView : UserControl
{
    public AssignSectionNamingGroupsDialogView()
    {
        InitializeComponent();
    }
}
