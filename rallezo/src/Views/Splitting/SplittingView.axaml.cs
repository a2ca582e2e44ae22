/*
 * Loads the splitting screen's markup, whose bindings to SplittingViewModel carry all of the
 * screen's behaviour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Converters;
using rallezo.ViewModels.Splitting;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System.Reactive.Linq;

namespace rallezo.Views.Splitting
{
    public partial class SplittingView : ReactiveUserControl<SplittingViewModel>
    {
        public SplittingView()
        {
            InitializeComponent();
            // The activation block is empty, so nothing is subscribed or disposed when the view
            // activates.
            this.WhenActivated((Action<IDisposable> disposables) =>
            {
            });
        }
    }
}
