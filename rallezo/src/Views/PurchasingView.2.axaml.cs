using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using rallezo.ViewModels;
using rallezo.ViewModels.Purchasing;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class PurchasingView : ReactiveUserControl<PurchasingViewModel>
{
    public PurchasingView()
    {
        InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
 }
