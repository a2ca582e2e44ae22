using System;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using rallezo.Behaviors;
using rallezo.Converters;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.Settings.Instrumentation;

/// <summary>
/// View for instrumentation settings.
/// </summary>
public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    /// <summary>
    /// The part after '#' selects the family name inside the font resource; the avares scheme
    /// resolves against the rallezo assembly's embedded assets.
    /// </summary>
    private const string FlaticonFontSource = "avares://rallezo/Assets/Fonts/Flaticon#Flaticon";

    private static NoopMultiValueConverter CreateNoopMultiValueConverter()
    {
        return new NoopMultiValueConverter();
    }

    /// <summary>
    /// Each call returns a new handler instance.
    /// </summary>
    private static QuickInstrumentationsListBoxDropHandler CreateQuickInstrumentationsDropHandler()
    {
        return new QuickInstrumentationsListBoxDropHandler();
    }

    /// <summary>
    /// A null baseUri is acceptable here because the source is an absolute avares URI.
    /// </summary>
    private static FontFamily CreateFlaticonFontFamily(Uri? baseUri)
    {
        return new FontFamily(baseUri, FlaticonFontSource);
    }

    private static HexConverter CreateHexConverter()
    {
        return new HexConverter();
    }
}
