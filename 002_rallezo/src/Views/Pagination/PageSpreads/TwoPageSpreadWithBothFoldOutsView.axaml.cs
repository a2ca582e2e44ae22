/*
 * Loads the view's XAML, then finds the four named Page panels in its name scope and assigns them
 * to the view's panel members.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination.PageSpreads;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithBothFoldOutsView : ReactiveUserControl<TwoPageSpreadWithBothFoldOuts>
{
    public TwoPageSpreadWithBothFoldOutsView()
    {
        this.InitializeComponent();
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        global::Avalonia.Controls.INameScope __nameScopeFind = Avalonia.Controls.NameScopeExtensions.FindNameScope((global::Avalonia.LogicalTree.ILogical)this);
        this.LeftFoldOutPagePanel = __nameScopeFind != null ? Avalonia.Controls.NameScopeExtensions.Find<global::rallezo.Controls.Page>(__nameScopeFind, "LeftFoldOutPagePanel") : default;
        this.LeftPagePanel = __nameScopeFind != null ? Avalonia.Controls.NameScopeExtensions.Find<global::rallezo.Controls.Page>(__nameScopeFind, "LeftPagePanel") : default;
        this.RightPagePanel = __nameScopeFind != null ? Avalonia.Controls.NameScopeExtensions.Find<global::rallezo.Controls.Page>(__nameScopeFind, "RightPagePanel") : default;
        this.RightFoldOutPagePanel = __nameScopeFind != null ? Avalonia.Controls.NameScopeExtensions.Find<global::rallezo.Controls.Page>(__nameScopeFind, "RightFoldOutPagePanel") : default;
    }
}
