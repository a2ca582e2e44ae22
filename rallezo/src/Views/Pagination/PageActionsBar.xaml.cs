/*
 * Registers the ShowFoldout styled property, which defaults to true, does not inherit and binds
 * one way by default.
 */
using Avalonia;
using Avalonia.Controls;

namespace rallezo.Views.Pagination;

public partial class PageActionsBar : UserControl
{
    public static readonly StyledProperty<bool> ShowFoldoutProperty;

    static PageActionsBar()
    {
        ShowFoldoutProperty = AvaloniaProperty.Register<PageActionsBar, bool>("ShowFoldout", defaultValue: true, inherits: false, defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay, validate: null, coerce: null, enableDataValidation: false);
    }
}
