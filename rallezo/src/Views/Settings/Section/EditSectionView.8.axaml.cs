/*
 * Code-behind whose constructor only builds the AXAML-declared layout; the view model type comes
 * from the ReactiveUserControl base.
 */
using System.Reactive;
using System.Reactive.Disposables;
using Avalonia.Controls;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Section;

/// <summary>
/// セクションの名称と略称を編集するダイアログビューです。
/// </summary>
public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
{
    public EditSectionView()
    {
        // Loads the controls declared in the paired AXAML markup, so it must run before any named
        // control is used.
        InitializeComponent();
    }
}
