/*
 * Avalonia control typed to SinglePagesViewModel; its constructor only loads the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination;
using Avalonia.Collections;
using System.Reactive.Linq;
using ReactiveUI;
using rallezo.ViewModels.Editor;

namespace rallezo.Views.Pagination;

public partial class SinglePagesView : ReactiveUserControl<SinglePagesViewModel>
{
    public SinglePagesView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
