using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using rallezo.ViewModels;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class SplashWindow : ReactiveWindow<SplashWindowViewModel>
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    internal TextBlock AppName;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    internal TextBlock AppVersion;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    internal TextBlock ProgressText;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        AppName = nameScope?.Find<TextBlock>("AppName");
        AppVersion = nameScope?.Find<TextBlock>("AppVersion");
        ProgressText = nameScope?.Find<TextBlock>("ProgressText");
    }
}
