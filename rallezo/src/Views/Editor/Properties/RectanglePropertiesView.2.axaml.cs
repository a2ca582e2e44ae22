/*
 * Code-behind for a reactive user control whose view model is a RectangleCanvasObject; its
 * constructor only builds the control from its markup.
 */
using ReactiveUI.Avalonia;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using rallezo.Converters;
using rallezo.Lang;
using rallezo.ViewModels.Editor.Canvas;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Editor.Properties;
using rallezo.Utilities;
using Projektanker.Icons.Avalonia;

namespace rallezo.Views.Editor.Properties;

public partial class RectanglePropertiesView : ReactiveUserControl<RectangleCanvasObject>
{
    /// <summary>
    /// Through ReactiveUserControl, the ViewModel property is typed as RectangleCanvasObject.
    /// </summary>
    public RectanglePropertiesView()
    {
        // Builds the visual tree from the markup, so named controls exist only after this call.
        InitializeComponent();
    }
}
