/*
 * Code-behind for a ReactiveUI user control typed to InstrumentSettingsEditViewModel; constructing
 * it only runs InitializeComponent.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrument;

namespace rallezo.Views.Settings.Instrument
{
    public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
    {
        public InstrumentSettingsEditView()
        {
            // Keep this first in the constructor so the controls declared in markup exist before
            // any later code uses them.
            InitializeComponent();
        }
    }
}
