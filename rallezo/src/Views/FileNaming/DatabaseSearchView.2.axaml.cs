/*
 * Keeps the view's Flyout placed right when the desktop main window moves: each move briefly
 * changes its width by one unit and restores it, which forces a new layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI.Avalonia;

namespace rallezo.Views.FileNaming;

public partial class DatabaseSearchView : ReactiveUserControl<ViewModels.FileNaming.DatabaseSearchViewModel>
{
    public DatabaseSearchView()
    {
        InitializeComponent();

        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var mainWindow = lifetime.MainWindow;
            // If no main window exists when this view is built, no handler is attached and moves
            // are never tracked.
            if (mainWindow != null)
            {
                mainWindow.PositionChanged += WindowPositionChanged;
            }
        }
    }

    private void WindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        ResetPopUp();
    }

    private void ResetPopUp()
    {
        var width = Flyout.Width;
        // Setting a different width and then the old one makes the layout measure and place the
        // element again.
        Flyout.Width = width + 1;
        Flyout.Width = width;
    }
}
