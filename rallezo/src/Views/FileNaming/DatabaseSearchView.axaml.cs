/*
 * Keeps the results popup under the search fields: when the desktop main window moves, the popup's
 * width is bumped by one and restored, so the popup gets a size change and is placed again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using rallezo.ViewModels.FileNaming;
using ReactiveUI.Avalonia;

namespace rallezo.Views.FileNaming;

public partial class DatabaseSearchView : ReactiveUserControl<DatabaseSearchViewModel>
{
    public DatabaseSearchView()
    {
        // Must run first, since it creates the Flyout popup that ResetPopUp uses.
        InitializeComponent();
        
        // Subscribe to main window position changes to reposition the popup
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.MainWindow != null) desktop.MainWindow.PositionChanged += WindowPositionChanged;
        }
    }
    
    private void WindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        ResetPopUp();
    }

    private void ResetPopUp()
    {
        var tempWidth = Flyout.Width;
        // Two writes are needed, because assigning the same width once would not count as a
        // change.
        Flyout.Width = tempWidth + 1;
        Flyout.Width = tempWidth;
    }
}
