/*
 * Starts the program headlessly, switches the main window's host to the tools navigation and
 * selects its file naming tab. It then searches the laid-out visual tree and checks three things.
 * Every tab view model is the data context of some navigation item. Exactly one file naming view
 * is visible with a nonzero height. That view holds exactly one database search view. Finally,
 * what the host showed at the start is put back.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels;
using rallezo.ViewModels.Navigation;
using rallezo.Views.FileNaming;
using Xunit;

namespace rallezo.Tests.App;

public sealed class MainNavigationTests
{
    [AvaloniaFact]
    public async Task The_main_navigation_shows_its_tabs_and_the_file_naming_screen()
    {
        var window = await ProgramUnderTest.StartedAsync();
        var host = (MainNavigationHostViewModel)((MainWindowViewModel)window.DataContext!).ContentViewModel!;
        var shownBefore = host.ContentViewModel;
        var navigation = await ProgramUnderTest.ShowToolsAsync();
        navigation.SelectedTabViewModel = navigation.FileNamingViewModel;
        // Layout is run so the navigation items and the selected tab's view exist in the visual
        // tree before it is searched.
        window.UpdateLayout();

        var items = window.GetVisualDescendants().OfType<FANavigationViewItem>().Select(item => item.DataContext).ToList();
        Assert.All(navigation.TabViewModels, tab => Assert.Contains(tab, items));
        var fileNaming = Assert.Single(window.GetVisualDescendants().OfType<FileNamingView>());
        Assert.True(fileNaming.IsEffectivelyVisible && fileNaming.Bounds.Height > 0);
        Assert.Single(fileNaming.GetVisualDescendants().OfType<DatabaseSearchView>());
        host.ContentViewModel = shownBefore;
    }
}
