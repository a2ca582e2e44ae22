using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsEditView : ReactiveUI.Avalonia.ReactiveUserControl<rallezo.ViewModels.Settings.Instrument.InstrumentSettingsEditViewModel>
{
}
