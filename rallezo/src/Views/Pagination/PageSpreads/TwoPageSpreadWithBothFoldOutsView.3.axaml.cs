/*
 * Code-behind for a ReactiveUI user control showing a two-page spread view model; each constructor
 * sets the data context, loads the markup, then adds three converters to the control's resources.
 */
using System;
using Avalonia.Controls;
using rallezo.Converters;
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithBothFoldOutsView : ReactiveUserControl<TwoPageSpreadWithBothFoldOuts>
{
    /// <summary>
    /// Marked obsolete as an error, so compiled code calling this constructor fails; it supplies a
    /// new, empty view model instead of taking one.
    /// </summary>
    [Obsolete("This constructor is only intended for use by the XAML Previewer.", true)]
    public TwoPageSpreadWithBothFoldOutsView()
    {
        DataContext = new TwoPageSpreadWithBothFoldOuts();
        InitializeComponent();
        AddConverterResources();
    }


    public TwoPageSpreadWithBothFoldOutsView(TwoPageSpreadWithBothFoldOuts viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        AddConverterResources();
    }

    /// <summary>
    /// Stores new converter instances under string keys in this control's resources, replacing any
    /// entry already held under the same key.
    /// </summary>
    private void AddConverterResources()
    {
        Resources["BitmapStreamConverter"] = new BitmapStreamConverter();
        Resources["CreatePageBindingConverter"] = new CreatePageBindingConverter();
        Resources["BooleanToTranslateConverter"] = new BooleanToTranslateConverter();
    }
}
