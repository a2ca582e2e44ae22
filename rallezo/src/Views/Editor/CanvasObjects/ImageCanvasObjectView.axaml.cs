/*
 * Constructs the view and loads its XAML markup, which declares the picture, frame and move
 * behavior.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Markup.Xaml;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class ImageCanvasObjectView : ReactiveUserControl<ImageCanvasObject>
{
  public ImageCanvasObjectView()
  {
    this.InitializeComponent();
  }
}
