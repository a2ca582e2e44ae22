namespace rallezo.Views.Settings.Section;

using Avalonia.Controls;
using ReactiveUI.Avalonia;

using rallezo.ViewModels.Settings.Section;

public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
{
}
