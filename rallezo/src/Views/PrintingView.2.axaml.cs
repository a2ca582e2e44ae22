/*
 * Code-behind for the print list view, typed to PrintingViewModel through ReactiveUserControl,
 * which gives it a ViewModel property.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using FluentAvalonia.UI.Controls;
using ReactiveUI.Avalonia;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.ViewModels;

namespace rallezo.Views
{
   /// <summary>
   /// Interaction logic for PrintingView.axaml
   /// </summary>
   public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
   {
      /// <summary>
      /// The constructor body is empty and runs no setup of its own.
      /// </summary>
      public PrintingView()
      {
      }
   }
}
