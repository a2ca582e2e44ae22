using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.Properties;

public class PartInstrumentsPropertiesView : ReactiveUserControl<PartInstrumentsCanvasObject>
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    internal ComboBox Font;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    internal FAComboBox FontSize;

    public PartInstrumentsPropertiesView()
    {
        InitializeComponent();
        FontSize.TextSubmitted += FontSize_TextSubmitted;
    }

    public void FontSize_TextSubmitted(object sender, FAComboBoxTextSubmittedEventArgs e)
    {
        if (DataContext is TextCanvasObject textCanvasObject && int.TryParse(e.Text, out var fontSize))
        {
            textCanvasObject.FontSize = fontSize;
        }
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope((global::Avalonia.LogicalTree.ILogical)this);
        this.Font = nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<global::Avalonia.Controls.ComboBox>(nameScope, "Font") : null;
        this.FontSize = nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<global::FluentAvalonia.UI.Controls.FAComboBox>(nameScope, "FontSize") : null;
    }
}
