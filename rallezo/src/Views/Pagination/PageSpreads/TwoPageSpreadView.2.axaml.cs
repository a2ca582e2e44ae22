/*
 * Defines the code-behind for a control that displays a TwoPageSpread view model, which
 * ReactiveUserControl exposes as its typed ViewModel property.
 */
using System.Collections.Concurrent;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.Controls;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Pagination.PageSpreads;
using System.Reactive;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using DynamicData;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using Splat;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadView : ReactiveUserControl<TwoPageSpread>
{
    public TwoPageSpreadView()
    {
        // Builds the markup's visual tree; named controls from the markup are unset until this
        // runs.
        InitializeComponent();
    }
}
