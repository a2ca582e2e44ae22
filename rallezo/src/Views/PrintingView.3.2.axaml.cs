/*
 * Supplies static factories for the printing view's drop handler, converters and null blocker,
 * plus a text template for list items.
 */
using Avalonia.Controls;
using Avalonia.Data;
using rallezo.Behaviors;
using rallezo.Converters;
using rallezo.ViewModels;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{

    #region Non-public Members
    /// <summary>
    /// Each factory call builds a fresh instance, so callers never share one.
    /// </summary>
    private static FilesDropHandler<PrintingViewModel> CreateFilesDropHandler() => new();

    private static LinearValueConverter CreateLinearValueConverter() => new();

    private static NullBlocker CreateNullBlocker() => new();

    private static PreserveNonNullConverter CreatePreserveNonNullConverter() => new();

    private static TextBlock BuildTextItemTemplate()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        };
    }
    #endregion
}
