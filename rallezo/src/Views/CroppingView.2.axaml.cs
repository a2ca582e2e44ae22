/*
 * Code-behind for the cropping view, typed to CroppingViewModel; all layout, bindings and
 * behaviors are declared in the paired XAML, so this class only loads that markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Domain.Extensions;
using rallezo.Domain.Structs;
using rallezo.Infrastructure.Invalidation;
using rallezo.Services.Contracts;
using rallezo.Services.Contracts.Interfaces.FileSystem;
using rallezo.ViewModels;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System.Reactive;
using System.Reactive.Linq;

namespace rallezo.Views;

/// <summary>
/// Represents the cropping view.
/// </summary>
public partial class CroppingView : ReactiveUserControl<CroppingViewModel>
{
    public CroppingView()
    {
        // Builds the controls and bindings declared in the XAML, so it must run before any named
        // element is used.
        InitializeComponent();
    }
}
