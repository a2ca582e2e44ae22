/*
 * Code-behind that loads the panel's XAML markup, shows each player row with the code-built
 * templates - the row's header and its instruments as chips in wrapping rows - and reads the rows
 * from the section each time the panel is shown.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Views.FileNaming;

public partial class SectionPlayersView : UserControl
{
    public SectionPlayersView()
    {
        // Builds the controls and styles declared in the matching XAML.
        AvaloniaXamlLoader.Load(this);

        IServiceProvider resources = new ResourceScope(this);
        this.FindControl<ItemsControl>("RowList")!.ItemTemplate = new FuncDataTemplate<PlayerRowViewModel>((_, _) =>
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add((Control)Templates.BuildHeader(resources));
            var instruments = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Templates.BuildItemsPanel(resources)),
                ItemTemplate = new FuncDataTemplate<PlayerInstrumentViewModel>((_, _) => (Control)Templates.BuildChip(resources)),
            };
            instruments.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(PlayerRowViewModel.Instruments)));
            row.Children.Add(instruments);
            return row;
        });

        // The rows are read from the section whenever the panel is shown.
        Loaded += (_, _) => (DataContext as SectionPlayersViewModel)?.RefreshCommand.Execute().Subscribe();
    }

    /// <summary>
    /// What the templates' static resources are looked up in: this view, then the application.
    /// </summary>
    private sealed class ResourceScope(SectionPlayersView view) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        public IEnumerable<object> Parents => Application.Current is { } application ? [view, application] : [view];

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
