/*
 * Declares a view class with no members of its own, so all its behavior comes from its ReactiveUI
 * base class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

/// <summary>
/// The generic argument gives the inherited ViewModel property the type
/// TwoPageSpreadWithBothFoldOuts.
/// </summary>
public partial class TwoPageSpreadWithBothFoldOutsView : ReactiveUserControl<TwoPageSpreadWithBothFoldOuts>
{
}
